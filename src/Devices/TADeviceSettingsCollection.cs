/*
 * Keeps device settings sorted by device ID and handles its own XML form. Writing serializes each
 * settings object in ID order inside the root element, and reading deserializes child elements
 * until the closing tag. Capacity starts at 50 entries and grows as needed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace RG.BioAcceso.Devices {
    [XmlRoot("TADeviceSettingsCollection")]
    public class TADeviceSettingsCollection : SortedList<UInt32, TADeviceSettings>, IXmlSerializable {
        public TADeviceSettingsCollection() : base(50) {

        }

        public void ReadXml(System.Xml.XmlReader reader) {
            XmlSerializer deserializer = new XmlSerializer(typeof(TADeviceSettings));
            // Emptiness must be checked before Read moves past the start tag; an empty element has
            // no end tag, so returning here leaves the reader positioned correctly.
            bool is_empty = reader.IsEmptyElement;
            reader.Read();

            if (is_empty) {
                return;
            }

            while(reader.NodeType != XmlNodeType.EndElement) {
                TADeviceSettings another = (TADeviceSettings) deserializer.Deserialize(reader);
                if(another != null) {
                    // SortedList.Add throws on a duplicate key, so two entries with the same ID
                    // abort the whole read.
                    this.Add(another.ID, another);
                }
            }

            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer) {
            XmlSerializer serializer = new XmlSerializer(typeof(TADeviceSettings));
            foreach(TADeviceSettings another in this.Values) {
                serializer.Serialize(writer, another);
            }
        }

        /// <summary>
        /// No schema is supplied; IXmlSerializable expects null here.
        /// </summary>
        public XmlSchema GetSchema() {
            return null;
        }
    }
}
