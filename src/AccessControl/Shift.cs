/*
 * Stores a lateness threshold for each weekday and exposes it to XML serialization as one string
 * attribute per day. The values live in LateAfter, a seven-slot array of nullable TimeSpan indexed
 * by DayOfWeek, so Sunday is slot 0 and Saturday is slot 6. Each day property reads and writes
 * only its own slot. TodaysCheckIn picks the slot for the current local weekday every time it is
 * read.
 */
using System;
using System.Xml.Serialization;

namespace RG.BioAcceso.AccessControl {
    public class Shift {
        [XmlAttribute]
        public int ID;

        [XmlAttribute]
        public string Name;

        /// <summary>
        /// All seven slots start as null, which means no threshold for that day until a setter or
        /// deserialization fills it.
        /// </summary>
        [XmlIgnore]
        public TimeSpan? [] LateAfter = new TimeSpan?[7];

        [XmlAttribute]
        public string MondaysLateAfter {
            // A null slot formats as an empty string, which the setter cannot parse and stores as
            // null again, so an unset day keeps its state through a save and reload.
            get { return LateAfter[(int)DayOfWeek.Monday].ToString(); }
            set { 
                try {
                    // Any text TimeSpan.Parse rejects, null included, clears the day instead of
                    // failing deserialization; for example "08:30" stores 8h30m, while "late"
                    // stores null.
                    LateAfter[(int)DayOfWeek.Monday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Monday] = null;
                }
            }
        }

        [XmlAttribute]
        public string TuesdaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Tuesday].ToString(); }
            set { 
                try {
                    LateAfter[(int)DayOfWeek.Tuesday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Tuesday] = null;
                }
            }
        }

        [XmlAttribute]
        public string WednesdaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Wednesday].ToString(); }
            set { 
                try {
                    LateAfter[(int)DayOfWeek.Wednesday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Wednesday] = null;
                }
            }
        }

        [XmlAttribute]
        public string ThursdaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Thursday].ToString(); }
            set {
                try {
                    LateAfter[(int)DayOfWeek.Thursday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Thursday] = null;
                }
            }
        }

        [XmlAttribute]
        public string FridaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Friday].ToString(); }
            set { 
                try {
                    LateAfter[(int)DayOfWeek.Friday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Friday] = null;
                }
            }
        }

        [XmlAttribute]
        public string SaturdaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Saturday].ToString(); }
            set { 
                try {
                    LateAfter[(int)DayOfWeek.Saturday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Saturday] = null;
                }
            }
        }

        [XmlAttribute]
        public string SundaysLateAfter {
            get { return LateAfter[(int)DayOfWeek.Sunday].ToString(); }
            set { 
                try {
                    LateAfter[(int)DayOfWeek.Sunday] = TimeSpan.Parse(value);
                } catch (Exception) {
                    LateAfter[(int)DayOfWeek.Sunday] = null;
                }
            }
        }

        [XmlIgnore]
        public TimeSpan? TodaysCheckIn {
            // Uses the local clock at each read, so two reads just either side of midnight return
            // different days' slots; a null result means today has no threshold.
            get { return LateAfter[(int)DateTime.Now.DayOfWeek]; }
        }
    }
}
