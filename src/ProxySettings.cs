using System;
using System.Xml.Serialization;

namespace RG.BioAcceso {
    public class ProxySettings {
        private string host;
        [XmlElement]
        public string Host {
            get { return host; }
            set { host = value; }
        }

        private int port;
        [XmlElement]
        public int Port {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create the object and then fill it
        /// through the properties.
        /// </summary>
        public ProxySettings() { }
        public ProxySettings(string host, int port) {
            this.host = host;
            this.port = port;
        }

        public override string ToString() {
            // Joins host and port with a colon: host "gateway" with port 8080 gives
            // "gateway:8080", and a null host gives ":8080".
            return String.Format("{0}:{1}", host, port);
        }
    }
}
