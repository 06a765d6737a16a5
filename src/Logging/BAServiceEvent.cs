/*
 * Records one service event as a fixed message: its trace level, the device ID it concerns and its
 * text, stamped with the local time at which the object is created. Every property is read-only,
 * so an event cannot change after construction.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;

namespace RG.BioAcceso.Logging {
    public class BAServiceEvent {
        private DateTime timestamp;
        public DateTime Timestamp {
            get { return timestamp; }
        }

        private TraceLevel msg_type;
        private int device_id;
        public int DeviceID {
            get { return device_id; }
        }

        public TraceLevel EventType {
            get { return msg_type; }
        }

        private string msg;

        public string Message {
            get { return msg; }
        }

        public BAServiceEvent(TraceLevel event_type, int device_id, string event_message) {
            timestamp = DateTime.Now;
            this.device_id = device_id;
            this.msg_type = event_type;
            this.msg = event_message;
        }
    }
}
