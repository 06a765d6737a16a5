using System.Xml.Serialization;

namespace RG.BioAcceso.AccessControl {
    /// <summary>
    /// Access control configuration published at the configured URL: the employees and the time
    /// tables that say when each of them may enter.
    /// </summary>
    [XmlRoot]
    public class AccessControlConfig {
        public class Employee {
            /// <summary>
            /// The user ID on the terminals.
            /// </summary>
            [XmlAttribute]
            public uint ID;

            [XmlAttribute]
            public string Name;

            /// <summary>
            /// ID of the employee's AccessTimeTable; below 0 when the employee has none.
            /// </summary>
            [XmlAttribute]
            public int AccessTimeTableID = -1;

            /// <summary>
            /// Bound by the daemon from AccessTimeTableID.
            /// </summary>
            [XmlIgnore]
            public AccessTimeTable AccessTimeTable;

            /// <summary>
            /// An employee without a time table has no restriction.
            /// </summary>
            public bool AccessIsAllowedNow() {
                return AccessTimeTable == null || AccessTimeTable.AccessIsAllowedNow();
            }
        }

        [XmlAttribute]
        public long LastModified;

        [XmlArray]
        public Employee[] Employees;

        [XmlArray]
        public AccessTimeTable[] AccessTimeTables;
    }
}
