/*
 * AccessTimeTable is an XML-serializable access window with a group number, a pair of Time values
 * and a set of allowed days, and Group is written as an XML attribute. AccessIsAllowedOn answers
 * for a single weekday by reading the matching flag of AccessAllowedOn.
 */
using System;
using System.Xml.Serialization;

namespace RG.BioAcceso
{
    /// <summary>
    /// Represent a time-frame to restrict the access to a device's door lock
    /// </summary>
    [XmlRoot()]
    public class AccessTimeTable
    {
        /// <summary>
        /// 
        /// </summary>
        private int group;

        /// <summary>
        /// 
        /// </summary>
        public Time AccessAllowedFrom;

        /// <summary>
        /// 
        /// </summary>
        public Time AccessAllowedTo;

        /// <summary>
        /// 
        /// </summary>
        public AccessAllowedDays AccessAllowedOn;

        // métodos

        [XmlAttribute()]
        public int Group
        {
            get { return group; }
            set { group = value; }
        }

        #region Constructores

        public AccessTimeTable()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="id"></param>
        public AccessTimeTable(int id)
            :this()
        {
            // The id argument is not stored anywhere. Group starts at 0 and only the Hour parts of
            // the two Time values are set here.
            group = 0; 
            AccessAllowedFrom.Hour = 8; // 8 am
            AccessAllowedTo.Hour = 17; // 5 pm
        }

        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        public bool AccessIsAllowedOn(DayOfWeek day)
        {
            // Each of the seven DayOfWeek values reads its own flag. The default branch only
            // catches values outside the enum range, and for those it denies access.
            switch (day)
            {
                case DayOfWeek.Monday:
                    return AccessAllowedOn.Mondays;
                case DayOfWeek.Tuesday:
                    return AccessAllowedOn.Tuesdays;
                case DayOfWeek.Wednesday:
                    return AccessAllowedOn.Wednesdays;
                case DayOfWeek.Thursday:
                    return AccessAllowedOn.Thursdays;
                case DayOfWeek.Friday:
                    return AccessAllowedOn.Fridays;
                case DayOfWeek.Saturday:
                    return AccessAllowedOn.Saturdays;
                case DayOfWeek.Sunday:
                    return AccessAllowedOn.Sundays;
                default:
                    return false;
            }
        }
    }
}
