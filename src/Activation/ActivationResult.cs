/*
 * Carries the outcome of an activation as an XML root: a success flag that is false unless set, an
 * error text, and the cloud settings that come with it, written under the element name
 * BACloudSettings.
 */
using System.Xml.Serialization;
using System.ServiceModel;
using RG.BioAcceso.Daemons;

namespace RG.BioAcceso.Activation {
    [XmlRoot]
    public class ActivationResult {
        protected bool success = false;
        [XmlElement]
        public bool Success {
            get { return success; }
            set { success = value; }
        }

        protected string error;
        [XmlElement]
        public string Error {
            get {
                return error; 
            }
            set {
                error = value; 
            }
        }

        protected BACloudSettings settings;
        [XmlElement("BACloudSettings")]
        public BACloudSettings Settings {
            get { return settings; }
            set { settings = value; }
        }
    }
}
