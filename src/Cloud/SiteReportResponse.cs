/*
 * Maps a site report reply from XML into a success flag, a message and an array of employee
 * entries.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using RG.BioAcceso;
using RG.BioAcceso.Cloud;
using RG.BioAcceso.Logging;

namespace RG.BioAcceso.Cloud {
    internal class SiteReportResponse {
        [XmlElement]
        public bool Success;

        [XmlElement]
        public string Message;

        [XmlArray]
        public EmployeeInfo[] Employees;
    }
}
