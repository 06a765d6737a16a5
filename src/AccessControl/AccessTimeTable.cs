using System;
using System.Linq;
using System.Xml.Serialization;

namespace RG.BioAcceso.AccessControl {
    /// <summary>
    /// This class computes an access time table for a specified user.
    /// </summary>
    public class AccessTimeTable {
        /// <summary>
        /// Stores a access time table. Such a table covers seven days from
        /// Sunday to Saturday starting at index [0,0] until [6,1]. In each
        /// day there are two values representing an interval during which
        /// access is allowed. Typically there is only one interval that is
        /// used every weekday, but this class also supports the use of two
        /// intervals per day.
        /// </summary>

        [XmlAttribute]
        public int ID;

        [XmlAttribute]
        public string Name;

        #region Properties with access to those calculations

        /// <summary>
        /// Each day has a From/To pair exposed as strings so XmlSerializer can round-trip the Time
        /// values; index 0 is Sunday to match DayOfWeek.
        /// </summary>
        [XmlElement]
        public string MondaysFrom {
            get { return AccessTable[(int)DayOfWeek.Monday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Monday, 0] = new Time(value); }
        }

        [XmlElement]
        public string MondaysTo {
            get { return AccessTable[(int)DayOfWeek.Monday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Monday, 1] = new Time(value); }
        }

        [XmlElement]
        public string TuesdaysFrom {
            get { return AccessTable[(int)DayOfWeek.Tuesday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Tuesday, 0] = new Time(value); }
        }

        [XmlElement]
        public string TuesdaysTo {
            get { return AccessTable[(int)DayOfWeek.Tuesday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Tuesday, 1] = new Time(value); }
        }

        [XmlElement]
        public string WednesdaysFrom {
            get { return AccessTable[(int)DayOfWeek.Wednesday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Wednesday, 0] = new Time(value); }
        }

        [XmlElement]
        public string WednesdaysTo {
            get { return AccessTable[(int)DayOfWeek.Wednesday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Wednesday, 1] = new Time(value); }
        }

        [XmlElement]
        public string ThursdaysFrom {
            get { return AccessTable[(int)DayOfWeek.Thursday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Thursday, 0] = new Time(value); }
        }

        [XmlElement]
        public string ThursdaysTo {
            get { return AccessTable[(int)DayOfWeek.Thursday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Thursday, 1] = new Time(value); }
        }

        [XmlElement]
        public string FridaysFrom {
            get { return AccessTable[(int)DayOfWeek.Friday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Friday, 0] = new Time(value); }
        }

        [XmlElement]
        public string FridaysTo {
            get { return AccessTable[(int)DayOfWeek.Friday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Friday, 1] = new Time(value); }
        }

        [XmlElement]
        public string SaturdaysFrom {
            get { return AccessTable[(int)DayOfWeek.Saturday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Saturday, 0] = new Time(value); }
        }

        [XmlElement]
        public string SaturdaysTo {
            get { return AccessTable[(int)DayOfWeek.Saturday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Saturday, 1] = new Time(value); }
        }

        [XmlElement]
        public string SundaysFrom {
            get { return AccessTable[(int)DayOfWeek.Sunday, 0].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Sunday, 0] = new Time(value); }
        }

        [XmlElement]
        public string SundaysTo {
            get { return AccessTable[(int)DayOfWeek.Sunday, 1].ToString(); } 
            set { AccessTable[(int)DayOfWeek.Sunday, 1] = new Time(value); }
        }
        #endregion

        /// <summary>
        /// Indexed [day, slot] with day 0 = Sunday through 6 = Saturday and slot 0 = from, 1 = to.
        /// </summary>
        [XmlIgnore]
        public Time[,] AccessTable;

        /// <summary>
        /// Every day starts open from 07:00 to 20:00 until XML or code overwrites it.
        /// </summary>
        public AccessTimeTable() {
            AccessTable = new Time[7, 2];

            for(int day = 0; day<7; day++) {
                AccessTable[day, 0] = new Time(7, 0);
                AccessTable[day, 1] = new Time(20, 0);
            }
        }

        public bool AccessIsAllowedNow() {
            DateTime now = DateTime.Now;
            Time t = new Time(now);

            // The day and the time come from the same moment.
            int day_of_week = (int) now.DayOfWeek;

            // Special case if both values are identical, then access
            // is never allowed.
            if(AccessTable[day_of_week, 0] == AccessTable[day_of_week, 1]) {
                return false;
            }

            // normal case when every day only has one interval.
            if(AccessTable[day_of_week, 0] < AccessTable[day_of_week, 1]) {
                // Both ends inclusive: with 07:00 to 20:00, both 07:00 and 20:00 exactly are
                // allowed.
                return (t >= AccessTable[day_of_week, 0] && t <= AccessTable[day_of_week, 1]);
            }

            // special case when there are two intervals per day. Only one
            // condition has to be matched then, therefore an OR operation is used 
            // instead of the normal AND.
            return (t >= AccessTable[day_of_week, 0] || t <= AccessTable[day_of_week, 1]);
        }
    }
}
