/*
 * Defines an abstract base for time-attendance and biometric devices: each concrete device keeps
 * its persisted TADeviceSettings, runtime status, transaction counters, a cache of enrolled users
 * and raw I/O buffers here, and implements the abstract connect, record, user, fingerprint and
 * access operations. The nested UserCollection, User and Fingerprint types give every device the
 * same user and template model and control how users are written to XML. Shared helpers cover
 * property-change and disposal notifications, a network ping to tell an unreachable device from a
 * silent one, and a hex dump of byte buffers. Settings is expected to be assigned before Ping
 * runs, since Ping reads the device's name and IP from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using RG.BioAcceso.Daemons;

namespace RG.BioAcceso.Devices
{
    /// <summary>
    /// XmlSerializer can only read or write a derived class through a TADevice-typed reference if
    /// that class is listed here; any subclass left out makes serialization of such a reference
    /// throw.
    /// </summary>
    [XmlRoot]
    [XmlInclude(typeof(Devices.ANVIZ.Facepass)), XmlInclude(typeof(Devices.ANVIZ.VF30))]
    [XmlInclude(typeof(Devices.ANVIZ.EP300)), XmlInclude(typeof(Devices.ANVIZ.TC550))]
    [XmlInclude(typeof(Devices.ANVIZ.T50)), XmlInclude(typeof(Devices.ANVIZ.C2))]
    [XmlInclude(typeof(Devices.ANVIZ.T5PRO)), XmlInclude(typeof(Devices.ANVIZ.T5))]
    public abstract class TADevice : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The first ten members take the implicit values 0 to 9, and the rest have explicit values
        /// from 200 up, so the numeric value does not follow declaration order; XmlSerializer
        /// writes these members by name, so renaming one breaks stored settings.
        /// </summary>
        public enum Types
        {
            EP300, C2, TC550, T5, T5PRO, T50, VF30, Facepass, ZK, 
            Suprema_BS2, 
            BioStation = 200, BioStation2 = 206, BioEntryPlus = 201, BioEntryW = 211, BioLite = 202,
            DStation = 204,
            FStation = 210,
            XStation = 205, XPass = 203, XPassSlim = 207, XPassSlim2 = 212
        }

        /// <summary>
        /// This device's user-selected configuration settings
        /// </summary>
        protected TADeviceStatus status;
        /// <summary>
        /// Assigned by TADeviceSettings.CreateDevice right after construction; Ping reads Name and
        /// IP from it.
        /// </summary>
        protected TADeviceSettings settings;

        /// <summary>
        /// This device's runtime status settings
        /// </summary>
        protected bool communication_ok;
        /// <summary>
        /// These counters have no setters, so only derived classes can update them; SuccessRate
        /// derives its percentage from the pair.
        /// </summary>
        protected long total_transactions;
        protected long successful_transactions;
        protected DateTime? last_scan;
        /// <summary>
        /// Null means the clock has never been synchronized; LastSync then shows "(nunca)".
        /// </summary>
        protected DateTime? lastTimeSync;
        protected DateTime? last_integrity_scan;
        protected DateTime? last_record_cleaning;
        protected DateTime? last_user_backup;

        protected uint enrolled_users_count;
        protected uint enrolled_fingerprints;
        /// <summary>
        /// Not created by this class, so EnrolledUsers returns null until a derived class assigns a
        /// collection.
        /// </summary>
        protected UserCollection enrolled_users;

        /// <summary>
        /// Byte buffers left to derived classes; LogIOBuffer can hex-dump any slice of them.
        /// </summary>
        protected byte[] out_buffer;
        protected byte[] in_buffer;


        /// <summary>
        /// Users are keyed and kept sorted by ID, and custom XML handling writes each User as its
        /// own element, because XmlSerializer cannot serialize a dictionary type such as SortedList
        /// directly.
        /// </summary>
        [XmlRoot("TADeviceUserCollection")]
        public class UserCollection : SortedList<uint, User>, IXmlSerializable
        {
            #region IXmlSerializable Members

            public void ReadXml(XmlReader reader)
            {
                XmlSerializer vo_serializer = new XmlSerializer(typeof(User));

                // IsEmptyElement must be read before Read(), because afterwards the reader no
                // longer sits on the wrapper element; an empty wrapper has no end tag, so
                // returning early keeps ReadEndElement from failing.
                bool is_empty = reader.IsEmptyElement;
                reader.Read();

                if (is_empty)
                    return;

                // Each Deserialize call consumes one User element and moves the reader past it, so
                // the loop ends at the wrapper's closing tag; a repeated ID makes Add throw an
                // ArgumentException.
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    User user = (User)vo_serializer.Deserialize(reader);

                    if (user != null)
                        Add(user.ID, user);
                }
                // Consumes the closing tag so the enclosing reader continues at the next sibling.
                reader.ReadEndElement();
            }

            /// <summary>
            /// The caller writes the wrapper element; this writes only the users, in ascending ID
            /// order because Values follows the sorted keys.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                XmlSerializer vo_serializer = new XmlSerializer(typeof(User));

                foreach (User user in Values)
                    vo_serializer.Serialize(writer, user);
            }

            public XmlSchema GetSchema()
            {
                return null;
            }
            #endregion
        }

        #region TADevice.User
        /// <summary>
        /// Device-independent user record; only public members are serialized, so card_id and
        /// enroll_on_array are never written, and the device list travels as the EnrollOn string.
        /// </summary>
        public class User
        {
            /// <summary>
            /// Abstract Device --> This class provides integration among different devices
            /// Device-specific or derived classes may also contain extra information, 
            /// on top of this fields
            /// </summary>
            protected uint id;
            protected string short_name;
            private string enroll_on_string;
            protected uint[] enroll_on_array;
            protected uint card_id;
            protected Fingerprint[] fingerprints;
            protected bool is_admin;

            [XmlAttribute] public int FrequentDevice;

            [XmlAttribute]
            public uint ID
            {
                get { return id; }
                set { id = value; }
            }
            [XmlAttribute]
            public string ShortName
            {
                get { return short_name; }
                set { short_name = value; }
            }
            /// <summary>
            /// Parses a comma list such as "3, 7" into {3, 7}; uint.Parse tolerates the spaces.
            /// Both fields change only if every item parses. A null value, an empty string or any
            /// bad item is swallowed and keeps the previous values.
            /// </summary>
            [XmlAttribute]
            public string EnrollOn
            {
                get { return enroll_on_string; }
                set
                {
                    try
                    {
                        string[] IDs = value.Split(',');
                        if (IDs != null && IDs.Length > 0)
                        {
                            uint[] parsed = new uint[IDs.Length];
                            for (int i = 0; i < IDs.Length; i++)
                                parsed[i] = uint.Parse(IDs[i]);
                            enroll_on_array = parsed;
                        }
                        else
                            enroll_on_array = null;

                        enroll_on_string = value;
                    }
                    catch (Exception) { }
                }
            }
            [XmlAttribute]
            public bool IsAdmin
            {
                get { return is_admin; }
                set { is_admin = value; }
            }
            [XmlArray]
            public Fingerprint[] Fingerprints
            {
                get { return fingerprints; }
                set { fingerprints = value; }
            }

            /// <summary>
            /// Linear scan of the parsed list; returns false when EnrollOn has never been set
            /// successfully.
            /// </summary>
            public bool IsEnrolledOnDevice(uint device_id)
            {
                if (enroll_on_array != null && enroll_on_array.Length > 0)
                {
                    for (int i = 0; i < enroll_on_array.Length; i++)
                        if (enroll_on_array[i] == device_id)
                            return true;
                }
                return false;
            }

            /// <summary>
            /// XmlSerializer needs this public parameterless constructor to create users while
            /// reading.
            /// </summary>
            public User() { }
            public User(uint id) { this.id = id; }
        }
        #endregion

        [XmlIgnore]
        public TADeviceStatus Status
        {
            get { return status; }
            set { status = value; }
        }
        /// <summary>
        /// Not marked XmlIgnore, so the settings are serialized along with the device.
        /// </summary>
        public TADeviceSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        [XmlIgnore]
        public UserCollection EnrolledUsers
        {
            get { return enrolled_users; }
        }

        [XmlIgnore]
        public abstract uint RecordsCount { get; }

        [XmlIgnore]
        public abstract int EnrolledUsersCount { get;}

        [XmlIgnore]
        public uint EnrolledFingerprints
        {
            get { return enrolled_fingerprints; }
        }
        
        public DateTime? LastScan
        {
            get { return last_scan; }
            set { last_scan = value; }
        }

        /// <summary>
        /// XmlSerializer skips public properties that have no setter, so this one, LastCleaning,
        /// SuccessfulTransactions and LastSync are not written even without XmlIgnore.
        /// </summary>
        public DateTime? LastTimeSync
        {
            get { return lastTimeSync; }
        }

        public DateTime? LastCleaning
        {
            get { return last_record_cleaning; }
        }

        [XmlIgnore]
        public DateTime? LastIntegrityScan
        {
            get { return last_integrity_scan; }
            set { last_integrity_scan = value; }
        }
        [XmlIgnore]
        public DateTime? LastUsersBackup { get { return last_user_backup; } }
        [XmlIgnore]
        public bool Online
        {
            // Read-only view of the same flag that CommunicationOK sets.
            get { return communication_ok; }
        }
        [XmlIgnore]
        public bool CommunicationOK
        {
            get { return communication_ok; }
            set { communication_ok = value; }
        }

        [XmlIgnore]
        public long TotalTransactions
        {
            get { return total_transactions; }
        }
        public long SuccessfulTransactions
        {
            get { return successful_transactions; }
        }
        /// <summary>
        /// Current number of successful transactions from the total 
        /// of transactions performed
        /// </summary>
        public double SuccessRate
        {
            get
            {
                // The guard keeps 0 / 0 from producing NaN; otherwise, for example, 45 successful
                // out of 60 total gives 45 * 100.0 / 60 = 75.0.
                if (total_transactions <= 0)
                    return 0.0;
                return successful_transactions * 100.0 / total_transactions;
            }
        }

        [ConfigurableProperty("Ultima sincronizacion de fecha y hora", 15)]
        public string LastSync
        {
            get
            {
                // Day-first, 24-hour format; '/' and ':' in a custom format string are replaced by
                // the current culture's date and time separators.
                if (lastTimeSync.HasValue == false)
                    return "(nunca)";
                else
                    return lastTimeSync.Value.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given property name, and does nothing when no handler is
        /// attached.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        public delegate void DisposedEventHandler(object sender);
        public event DisposedEventHandler Disposed;
        /// <summary>
        /// Dispose is abstract, so whether this event is raised depends on the derived
        /// implementation.
        /// </summary>
        protected void RaiseDisposingEvent()
        {
            if (Disposed != null)
                Disposed(this);
        }

        /// <summary>
        /// Event for new records that are retrieved outside the GetNewRecords function
        /// </summary>
        /// <param name="record">The new record</param>
        public delegate void RecordFetchedEventHandler(TARecord record, uint records_fetched);

        #endregion

        #region Abstract methods (Implementation will depend on the type of device)
        /// <summary>
        /// Each concrete device class must implement every member of this region;
        /// TADeviceSettings.CreateDevice builds the instance and assigns its settings.
        /// </summary>
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void Dispose();
        public abstract DateTime GetCurrentTimeAndDate();
        public abstract void SyncTimeAndDate(DateTime device_local_time);
        public abstract TARecord[] GetAllRecords();
        public abstract TARecord[] GetNewRecords();
        public abstract User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too);
        public abstract string GetSerialNumber();
        public abstract void DownloadAndCacheFingerprints(uint user_id);
        public abstract void Enroll(User new_user);
        public abstract void UpdateUserData(User user_master_data);
        public abstract void DeleteRecords();
        public abstract void DeleteUser(uint userid);
        public abstract void WriteFingerprint(uint userid, Fingerprint fingerprint, uint slot);

        public abstract bool AccessIsAllowedToUser(uint user_id);
        public abstract void AllowAccessToUser(uint user_id);
        public abstract void DenyAccessToUser(uint user_id);

        public abstract bool Connected { get; } // True when the communication channel is opened

        #endregion

        // Added this to check if a non-responding device is visible or invisible in the network
        public bool Ping()
        {
            // Sends one ICMP echo with a 32-byte payload, DontFragment set and a 3-second timeout
            // to settings.IP, which Ping.Send also accepts as a host name. It returns true only
            // when the reply status is Success. Any exception, such as null settings or an
            // unresolvable host, is caught and gives false.
            bool connected = false;
            try
            {
                BACloudDaemon.TraceManager.Trace(string.Format("Realizando ping de prueba al equipo \"{0}\"...", settings.Name), TraceLevel.Verbose);

                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
                options.DontFragment = true;
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                int timeout = 3 * 1000; // 3 seconds
                System.Net.NetworkInformation.PingReply reply;
                // The Ping object is disposed right after its single send.
                using (ping)
                    reply = ping.Send(settings.IP, timeout, buffer, options);
                // Statuses such as TimedOut or DestinationHostUnreachable give false without
                // logging.
                connected = reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                if (connected)
                {
                    BACloudDaemon.TraceManager.Trace(string.Format("El dispositivo \"{0}\" respondio correctamente al PING en un tiempo de {1} ms.", settings.Name, reply.RoundtripTime), TraceLevel.Verbose);
                }
            }
            catch (Exception)
            {
                connected = false;
            }
            return connected;
        }
        /// <summary>
        /// Carries nothing beyond an optional message.
        /// </summary>
        public class NackException : Exception
        {
            public NackException() : base() { }
            public NackException(string message) : base(message) { }
        }

        /// <summary>
        /// Fingerprint template of a fixed working length. Copies, comparisons and hashing all run
        /// over that length, quality measures how much of the template is in use, and equality
        /// depends only on the template bytes.
        /// </summary>
        public class Fingerprint
        {
            public enum TemplateSources { EnrollSW, FrequentDevice }

            /// <summary>
            /// Every copy and comparison loop runs to this length, so a shorter template array
            /// makes those loops throw IndexOutOfRangeException.
            /// </summary>
            private const int FINGERPRINT_TEMPLATE_LENGTH = 338;

            private uint user_id;
            private uint device_id;
            private uint finger_index;
            private int template_quality;
            private TemplateSources template_source;
            private byte[] template;
            private string template_string;

            [XmlAttribute]
            public uint UserID
            {
                get { return user_id; }
                set { user_id = value; }
            }

            [XmlAttribute]
            public uint Finger
            {
                get { return finger_index; }
                set { finger_index = value; }
            }

            [XmlElement]
            public TemplateSources TemplateSource
            {
                get { return template_source; }
                set { template_source = value; }
            }

            /// <summary>
            /// XmlSerializer writes the byte array as base64 text. Quality is recomputed on every
            /// assignment, including during deserialization.
            /// </summary>
            [XmlElement]
            public byte[] Template
            {
                get { return template; }
                set 
                { 
                    template = value;
                    CalculateTemplateQuality();
                }
            }

            [XmlIgnore]
            public int TemplateQuality
            {
                get { return template_quality; }
            }

            /// <summary>
            /// CalculateTemplateQuality is not called here, so TemplateQuality stays 0 until
            /// Template is assigned.
            /// </summary>
            public Fingerprint()
            {
                template = new byte[FINGERPRINT_TEMPLATE_LENGTH];
            }

            /// <summary>
            /// Quality is the index of the last non-zero byte plus one, so trailing zero padding is
            /// not counted. For example, a 338-byte template whose last non-zero byte is at index
            /// 299 gives 300. A template with no non-zero byte gives 0, and a null template gives
            /// -1.
            /// </summary>
            private void CalculateTemplateQuality()
            {
                if (template == null) { template_quality = -1; return; }    
            
                template_quality = template.Length;
                for (int i = template.Length - 1; i >= 0; i--)
                {
                    if (template[i] != 0)
                        break;
                    template_quality--;
                }
            }

            /// <summary>
            /// Copies 338 bytes starting at ptr, so the buffer must hold at least ptr + 338 bytes.
            /// Later changes to the buffer do not affect this template.
            /// </summary>
            public Fingerprint(uint user_id, uint finger, byte[] buffer, int ptr)
            {
                this.user_id = user_id;
                this.finger_index = finger;
                this.template = new byte[FINGERPRINT_TEMPLATE_LENGTH];
                this.template_quality = 0;

                for (int i = 0; i < FINGERPRINT_TEMPLATE_LENGTH; i++, ptr++)
                    this.template[i] = buffer[ptr];

                this.CalculateTemplateQuality();
                template_string = Convert.ToBase64String(template);
            }

            /// <summary>
            /// Keeps the caller's array reference without copying it. A null template sets quality
            /// to -1, and then Convert.ToBase64String throws ArgumentNullException.
            /// </summary>
            public Fingerprint(uint user_id, uint finger, byte[] template)
            {
                this.user_id = user_id;
                this.finger_index = finger;
                this.template = template;
                this.CalculateTemplateQuality();
                template_string = Convert.ToBase64String(this.template);
            }

            /// <summary>
            /// Overwrites the existing array in place rather than replacing it, so holders of the
            /// old array reference see the new bytes.
            /// </summary>
            public void UpdateTemplate(byte[] buffer, int ptr)
            {
                for (int i = 0; i < FINGERPRINT_TEMPLATE_LENGTH; i++, ptr++)
                    template[i] = buffer[ptr];
                this.CalculateTemplateQuality();
            }

            /// <summary>
            /// Stops at the first differing byte. Unlike Equals, it has no exception handling, so a
            /// null argument or a short template throws.
            /// </summary>
            public bool IsDifferentThan(Fingerprint fp)
            {
                for (int i = 0; i < FINGERPRINT_TEMPLATE_LENGTH; i++)
                    if (this.template[i] != fp.template[i])
                        return true;
                return false;
            }

            /// <summary>
            /// Requires the exact same runtime type and ignores UserID and Finger, so identical
            /// bytes belonging to different users are equal. Null or short templates are caught and
            /// give false.
            /// </summary>
            public override bool Equals(object obj)
            {
                try
                {
                    if (obj == null || GetType() != obj.GetType())
                        return false;

                    Fingerprint fp = (Fingerprint)obj;
                    for (int i = 0; i < FINGERPRINT_TEMPLATE_LENGTH; i++)
                        if (this.template[i] != fp.template[i])
                            return false;
                    return true;
                }
                catch (Exception)
                { return false; }
            }

            /// <summary>
            /// The hash is taken from the template bytes that Equals compares.
            /// </summary>
            public override int GetHashCode()
            {
                // Each step computes hash * 31 + byte, so bytes {1, 2} give 0 * 31 + 1 = 1, then 1
                // * 31 + 2 = 33. Overflow wraps under C#'s default unchecked arithmetic.
                int hash = 0;
                for (int i = 0; template != null && i < template.Length && i < FINGERPRINT_TEMPLATE_LENGTH; i++)
                    hash = hash * 31 + template[i];
                return hash;
            }
        }

        #region Protected Methods
        /// <summary>
        /// Writes length bytes starting at offset to the console as two-digit uppercase hex, 16 per
        /// line, with a double space between the 8th and 9th byte (i % 16 == 8). It throws if
        /// offset + length runs past the buffer.
        /// </summary>
        protected void LogIOBuffer(byte[] buffer, int offset, int length)
        {
            StringBuilder sb = new StringBuilder(length * 4);
            for (int i = 0; i < length; i++)
            {
                if (i > 0)
                {
                    if ((i % 16) == 8)
                        sb.Append("  ");
                    else if ((i % 16) == 0)
                        sb.Append("\n");
                    else
                        sb.Append(' ');
                }

                sb.Append(buffer[offset].ToString("X2"));
                offset++;
            }

            Console.WriteLine("\n{0}\n", sb.ToString());
        }
        #endregion
    }

}
