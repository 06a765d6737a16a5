/*
 * Drives a fingerprint time-attendance terminal over a TCP connection using a binary request and
 * reply protocol. Every device operation goes through one of the Send overloads. Each builds a
 * frame in the shared out_buffer, reads the reply into the shared in_buffer, checks that the reply
 * acknowledges the command and has an allowed length, and leaves it there for the caller to parse
 * at fixed offsets. Connect opens the socket and reads the record summary, which the record and
 * user downloads later use to size their batched requests. Nested classes decode or encode the
 * fixed-layout attendance records, record counts, weekly time zones and access groups. Because
 * both buffers are shared, each caller parses in_buffer before it issues another Send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using RG.BioAcceso.Daemons;
using System.Diagnostics;

namespace RG.BioAcceso.Devices.ANVIZ {

    /// <summary>
    /// Base for concrete terminal models, which supply FingerprintsPerUser, DefaultAttendanceMode,
    /// DefaultGroup and HasSpecialState; everything else about the protocol lives here.
    /// </summary>
    public abstract class AnvizFPDevice : TADevice {

        /// <summary>
        /// Counters reported by command 0x3C, kept as last_record_summary and read by the record
        /// and user downloads and by several display properties.
        /// </summary>
        public class RecordSummary {
            uint enrolled_users;
            uint enrolled_fingerprints;
            uint enrolled_faces;
            uint registered_pw;
            uint enrolled_cards;
            uint records_count;
            uint new_record_count;

            public uint EnrolledUsers { get { return this.enrolled_users; } }
            public uint EnrolledFingerprints { get { return this.enrolled_fingerprints; } }
            public uint RegisteredPasswords { get { return this.registered_pw; } }
            public uint EnrolledFaces { get { return this.enrolled_faces; } }
            public uint RegisteredCards { get { return this.enrolled_cards; } }
            public uint RecordsCount { get { return this.records_count; } }
            public uint NewRecordsCount { get { return this.new_record_count; } }

            /// <summary>
            /// Reads six consecutive 3-byte counts, advancing ptr by 18: users, fingerprints,
            /// passwords, cards, total records, then new records.
            /// </summary>
            public RecordSummary(byte[] in_buffer, ref int ptr) {
                this.enrolled_users = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
                this.enrolled_fingerprints = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
                this.registered_pw = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
                this.enrolled_cards = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
                this.records_count = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
                this.new_record_count = SerializationToolbox.GetUint(in_buffer, ref ptr, 3);
            }
        }
        /// <summary>
        /// One attendance record as sent in replies to command 0x40; every record occupies exactly
        /// 14 bytes of the reply.
        /// </summary>
        public class AccessRecord : TARecord {
            protected uint work_types;
            public int WorkType { get { return (int)this.work_types; } }
            /// <summary>
            /// Consumes 14 bytes from data starting at offset and leaves offset pointing at the
            /// next record: 5 id bytes, 4 time bytes, 1 authentication byte, 1 state byte and 3
            /// work-type bytes.
            /// </summary>
            public AccessRecord(uint device_id, byte[] data, ref int offset, TARecord.RecordTypes record_type, int time_shift) {

                this.device_id = device_id;
                // The first five bytes of the record make up the employee id.
                employee_id  = data[offset++];
                employee_id |= (uint)data[offset++] << 24;
                employee_id |= (uint)data[offset++] << 16;
                employee_id |= (uint)data[offset++] << 8;
                employee_id |= (uint)data[offset++];

                uint t;
                // Seconds counted from the device's base moment, stored big-endian.
                t  = (uint)data[offset++] << 24;
                t |= (uint)data[offset++] << 16;
                t |= (uint)data[offset++] << 8;
                t |= (uint)data[offset++];

                // The time is the start of the year 2000 plus t seconds plus one extra day; for
                // example t = 90 gives a moment one day and 90 seconds after that base.
                this.datetime = new DateTime(2000, 1, 1).AddSeconds(t).AddDays(1);
                // time_shift is in minutes and may be negative, which moves the timestamp earlier.
                if (time_shift != 0)
                    this.datetime = this.datetime.AddMinutes(time_shift);

                // The authentication byte is cast directly to the enum with no range check, so
                // unknown values pass through as plain numbers.
                this.authentication_type = (TARecord.AuthenticationTypes)data[offset++];

                // When the settings fix a record type, the device's state byte is ignored but
                // still skipped so the 14-byte layout stays aligned; with UserSelection a state
                // byte of 0 means In and any other value means Out.
                if (record_type != TARecord.RecordTypes.UserSelection) {
                    this.record_type = (int)record_type;
                    offset++;
                } else
                    this.record_type = (data[offset++] == 0)?(int)TARecord.RecordTypes.In:(int)TARecord.RecordTypes.Out;

                // Three-byte big-endian work type; bytes 00 01 02 yield 258.
                work_types  = (uint)data[offset++] << 16;
                work_types |= (uint)data[offset++] << 8;
                work_types |= data[offset++];
            }
        }
        /// <summary>
        /// A weekly access window sent with command 0x51: one id byte followed by an hour and a
        /// minute for the start and end of each day, Monday first, 29 bytes in all.
        /// </summary>
        public class TimeZone {
            byte id; // 1 to 32
            Time[] accessFrames; // MondaysFrom, MondaysUntil, ... SundaysFrom, SundaysUntil
            /// <summary>
            /// Serialization buffer, reused across calls to GetSerializedData.
            /// </summary>
            byte[] data;
            public Time MondaysFrom { get { return this.accessFrames[0]; } set { this.accessFrames[0] = value; } }
            public Time MondaysUntil { get { return this.accessFrames[1]; } set { this.accessFrames[1] = value; } }
            public Time TuesdaysFrom { get { return this.accessFrames[2]; } set { this.accessFrames[2] = value; } }
            public Time TuesdaysUntil { get { return this.accessFrames[3]; } set { this.accessFrames[3] = value; } }
            public Time WednesdaysFrom { get { return this.accessFrames[4]; } set { this.accessFrames[4] = value; } }
            public Time WednesdaysUntil { get { return this.accessFrames[5]; } set { this.accessFrames[5] = value; } }
            public Time ThursdaysFrom { get { return this.accessFrames[6]; } set { this.accessFrames[6] = value; } }
            public Time ThursdaysUntil { get { return this.accessFrames[7]; } set { this.accessFrames[7] = value; } }
            public Time FridaysFrom { get { return this.accessFrames[8]; } set { this.accessFrames[8] = value; } }
            public Time FridaysUntil { get { return this.accessFrames[9]; } set { this.accessFrames[9] = value; } }
            public Time SaturdaysFrom { get { return this.accessFrames[10]; } set { this.accessFrames[10] = value; } }
            public Time SaturdaysUntil { get { return this.accessFrames[11]; } set { this.accessFrames[11] = value; } }
            public Time SundaysFrom { get { return this.accessFrames[12]; } set { this.accessFrames[12] = value; } }
            public Time SundaysUntil { get { return this.accessFrames[13]; } set { this.accessFrames[13] = value; } }

            /// <summary>
            /// Reads 29 bytes from rxBuffer, advancing ptr past them: the id byte, then 14 hour and
            /// minute pairs.
            /// </summary>
            public TimeZone(byte[] rxBuffer, ref int ptr) {
                this.id = rxBuffer[ptr++];
                if (this.accessFrames == null)
                    this.accessFrames = new Time[14];
                for (int i = 0; i < 14; i++) {
                    // Hour comes before minute for each of the 14 frames.
                    int h = rxBuffer[ptr++];
                    int m = rxBuffer[ptr++];
                    this.accessFrames[i] = new Time(h, m);
                }
            }
            /// <summary>
            /// Builds the frames Monday to Sunday, start before end, each from one int passed to
            /// Time; the id is truncated to a byte.
            /// </summary>
            public TimeZone(int timeZoneID, int mondaysFrom, int mondaysUntil, int tuesdaysFrom, int tuedaysUntil, int wednesdaysFrom, int wednesdaysUntil, int thursdaysFrom, int thursdaysUntil, int fridaysFrom, int fridaysUntil, int saturdaysFrom, int saturdaysUntil, int sundaysFrom, int sundaysUntil) {
                this.id = (byte)timeZoneID;
                this.accessFrames = new Time[14];
                this.MondaysFrom = new Time(mondaysFrom);
                this.MondaysUntil = new Time(mondaysUntil);
                this.TuesdaysFrom = new Time(tuesdaysFrom);
                this.TuesdaysUntil = new Time(tuedaysUntil);
                this.WednesdaysFrom = new Time(wednesdaysFrom);
                this.WednesdaysUntil = new Time(wednesdaysUntil);
                this.ThursdaysFrom = new Time(thursdaysFrom);
                this.ThursdaysUntil = new Time(thursdaysUntil);
                this.FridaysFrom = new Time(fridaysFrom);
                this.FridaysUntil = new Time(fridaysUntil);
                this.SaturdaysFrom = new Time(saturdaysFrom);
                this.SaturdaysUntil = new Time(saturdaysUntil);
                this.SundaysFrom = new Time(sundaysFrom);
                this.SundaysUntil = new Time(sundaysUntil);
            }

            /// <summary>
            /// Returns the same array on every call, so a later call overwrites the bytes of an
            /// earlier result. A zone with id 3 whose Monday starts at 8:30 begins 03 08 1E.
            /// </summary>
            public byte[] GetSerializedData() {
                if (this.data == null || this.data.Length != 29) {
                    this.data = new byte[29];
                }
                this.data[0] = this.id;
                // i moves two bytes per frame, so j runs 0 to 13 and the loop ends exactly at byte
                // 29.
                for (int i = 1, j = 0; i < 29; j++) {
                    this.data[i++] = (byte)this.accessFrames[j].Hour;
                    this.data[i++] = (byte)this.accessFrames[j].Minutes;
                }
                return this.data;
            }

            /// <summary>
            /// SetTimeZone uses this to skip re-sending a zone identical to the cached one; two
            /// zones match when the id and all 14 frames compare equal.
            /// </summary>
            public override bool Equals(object obj) {
                TimeZone tz = (TimeZone)obj;
                if (tz.id != this.id)
                    return false;
                for (int i = 0; i < accessFrames.Length; i++) {
                    if (tz.accessFrames[i] != this.accessFrames[i])
                        return false;
                }
                return true;
            }
        }
        /// <summary>
        /// An access group as sent with command 0x53: five bytes, the group id followed by four
        /// time zone numbers.
        /// </summary>
        public class AccessGroup {
            byte id;
            int[] timeZones;
            byte[] data;
            /// <summary>
            /// Group ids 2 to 16 map to the 15 slots of accessGroups at index id - 2. Each time
            /// zone number is truncated to a byte.
            /// </summary>
            public AccessGroup(int id, int timeZone1, int timeZone2, int timeZone3, int timeZone4) {
                // Rejects the id before any array is allocated; SetAccessGroup performs the same
                // check before calling here.
                if(id < 2 || id > 16)
                    throw new Exception("AccessGroup ID must range between 2 and 16");

                this.timeZones = new int[4];
                this.data = new byte[5];

                // Each chained assignment stores the byte-truncated value in both arrays, so a
                // time zone of 257 is kept and compared as 1.
                this.id = this.data[0] = (byte)id;
                this.timeZones[0] = this.data[1] = (byte)timeZone1;
                this.timeZones[1] = this.data[2] = (byte)timeZone2;
                this.timeZones[2] = this.data[3] = (byte)timeZone3;
                this.timeZones[3] = this.data[4] = (byte)timeZone4;
            }
            /// <summary>
            /// Compares id and the four truncated zone numbers; SetAccessGroup relies on this to
            /// avoid sending an unchanged group.
            /// </summary>
            public override bool Equals(object obj) {
                AccessGroup ag = (AccessGroup)obj;
                return this.id == ag.id && this.timeZones[0] == ag.timeZones[0] && this.timeZones[1] == ag.timeZones[1] && this.timeZones[2] == ag.timeZones[2] && this.timeZones[3] == ag.timeZones[3];
            }
            /// <summary>
            /// Uses only the id, which is consistent with Equals because equal groups always share
            /// an id.
            /// </summary>
            public override int GetHashCode() {
                return this.id;
            }
            /// <summary>
            /// Returns the internal array itself, so modifying it changes this group and what
            /// Equals sees through data is unaffected.
            /// </summary>
            public byte[] GetSerializedData() {
                return this.data;
            }
        }

        #region Constants and Attributes
        /// <summary>
        /// Expected value of the status byte at offset 6 of every reply; any other value raises
        /// NackResponseException.
        /// </summary>
        protected const byte ACK_SUCCESS = 0x00;
        protected bool auto_update_enabled;
        /// <summary>
        /// Backing value for ScanFrequency, defaulting to 10.
        /// </summary>
        protected int scan_period = 10;
        /// <summary>
        /// Serial number last obtained by GetSerialNumber.
        /// </summary>
        protected ulong sn;

        /// <summary>
        /// Caps the finger loops in GetAllUsers, DownloadAndCacheFingerprints and
        /// UploadEmployeeInfo, together with the hard limit of 10 fingers.
        /// </summary>
        public abstract int FingerprintsPerUser { get; }
        /// <summary>
        /// Attendance mode applied by AllowAccessToEmployee.
        /// </summary>
        public abstract byte DefaultAttendanceMode { get; }
        public abstract byte DefaultGroup { get; }
        public abstract bool HasSpecialState { get; }

        /// <summary>
        /// Total record count copied from the summary on each download and reset to 0 by
        /// DeleteRecords.
        /// </summary>
        protected uint record_count;

        protected bool sync_persons = true;
        protected bool cache_users = false;
        protected bool delete_unknown_persons = false;
        protected bool is_enroll_device = false;
        /// <summary>
        /// Set to false when the corresponding request fails with a non-IO exception.
        /// </summary>
        protected bool supports_GetSerialNumber = true;
        protected bool supports_GetTcpInfo = true;
        /// <summary>
        /// Count successful user uploads per encoding; once an encoding has one success, a rejected
        /// upload no longer switches away from it.
        /// </summary>
        private uint unicode_transactions;
        private uint ansi_transactions;

        // Device Status Info
        protected string firmware_version;
        protected uint sleep_time;
        /// <summary>
        /// Filled from info set 1 by GetInfoSet1.
        /// </summary>
        protected AnvizFPDevice.Language language;
        protected byte attendance_state;
        /// <summary>
        /// Backing byte for CommandVersion.
        /// </summary>
        protected byte command_version;

        /// <summary>
        /// Cache of the 32 time zones, indexed by id - 1, so zone 1 is slot 0 and zone 32 is slot
        /// 31.
        /// </summary>
        protected TimeZone[] timeZones;
        /// <summary>
        /// Cache of access groups 2 to 16, indexed by id - 2, so group 16 is slot 14.
        /// </summary>
        protected AccessGroup[] accessGroups;

        /// <summary>
        /// Replaced by Connect each time; Connected reports on it.
        /// </summary>
        protected TcpClient tcpClient;

        /// <summary>
        /// Stream of the current tcpClient, used by the Send overloads that take no stream
        /// argument.
        /// </summary>
        protected NetworkStream network_stream;

        /// <summary>
        /// Null until GetDeviceType runs; GetSerialNumber fills it on first use.
        /// </summary>
        protected string device_type_code;
        /// <summary>
        /// Port used by Connect.
        /// </summary>
        protected int tcp_port = 5010;


        /// <summary>
        /// MAC address text built by GetTcpIpInfo, such as 00-1A-2B-3C-4D-5E.
        /// </summary>
        protected string mac_string;
        /// <summary>
        /// Raw MAC and mask bytes, overwritten by GetTcpIpInfo.
        /// </summary>
        protected byte[] mac_address = new byte[6];
        protected byte[] net_mask = new byte[4];
        protected IPAddress default_gw;
        protected IPAddress server_ip;
        protected byte far_limit;
        protected uint port;
        protected byte tcp_mode;
        protected byte dhcp_limit;
        /// <summary>
        /// Lock and door alarm delays, read from info set 2 by GetInfoSet2.
        /// </summary>
        protected byte lock_delay;
        protected byte door_alarm_delay;

        #endregion
        /// <summary>
        /// Raised by DownloadRecords with the whole batch when at least one record was downloaded.
        /// </summary>
        public event NewIORecordsEventHandler NewIORecords;
        /// <summary>
        /// Raised with a Reset change by GetAllUsers, but only when fingerprints were also fetched.
        /// </summary>
        public event ListChangedEventHandler EmployeesListChanged;

        /// <summary>
        /// True only while a client exists and reports a connection; the Send overloads that use
        /// network_stream call Connect when this is false.
        /// </summary>
        public override bool Connected {
            get {
                return (tcpClient != null && tcpClient.Connected);
            }
        }
        /// <summary>
        /// Reflects record_count, which is set during downloads rather than queried here.
        /// </summary>
        public override uint RecordsCount {
            get { return record_count; }
        }
        /// <summary>
        /// Returns -1 until a record summary has been read, which distinguishes an unknown count
        /// from zero users.
        /// </summary>
        public override int EnrolledUsersCount {
            get {
                if (this.last_record_summary == null)
                    return -1;
                return (int)this.last_record_summary.EnrolledUsers;
            }
        }
        /// <summary>
        /// Latest summary from GetRecordSummary; null until the first Connect or summary request.
        /// </summary>
        RecordSummary last_record_summary;

        [XmlIgnore()]
        public long LastModified {
            get { return this.last_modified; }
            set { this.last_modified = value; }
        }
        protected long last_modified;

        [ConfigurableProperty("Mantener CACHE sincronizada de empleados:", 5), XmlElement()]
        public bool CacheUsers {
            get { return this.cache_users; }
            set { this.cache_users = value; }
        }

        [ConfigurableProperty("Este equipo es Maestro", 7), XmlElement()]
        public bool IsEnrollDevice {
            get { return is_enroll_device; }
            set { is_enroll_device = value; }
        }

        [ConfigurableProperty("Frecuencia de Scaneo", 10), XmlElement()]
        public int ScanFrequency { get { return scan_period; } set { scan_period = value; } }

        [ConfigurableProperty("Direccion MAC: ", 30)]
        public string MAC {
            get {
                if (mac_string == null)
                    return "";
                return mac_string;
            }
        }

        [ConfigurableProperty("Tarjetas Registradas: ", 93, true)]
        [XmlIgnore()]
        public uint RegisteredCards {
            get {
                if (last_record_summary != null)
                    return last_record_summary.RegisteredCards;
                return 0;
            }
        }
        [ConfigurableProperty("Registros Nuevos: ", 95, true)]
        [XmlIgnore()]
        public uint NewRecordsCount {
            get {
                if (last_record_summary != null)
                    return last_record_summary.NewRecordsCount;
                return 0;
            }
        }

        [XmlIgnore(), ConfigurableProperty("Version de Firmware: ", 96, true)]
        public string FirmwareVersion {
            get { return firmware_version; }
            set { firmware_version = value; NotifyPropertyChanged("FirmwareVersion"); }
        }

        [XmlIgnore(), ConfigurableProperty("Version de Comandos: ", 97, true)]
        public int CommandVersion {
            get { return command_version; }
            set { command_version = (byte)value; NotifyPropertyChanged("CommandVersion"); }
        }
        /// <summary>
        /// Allocates the protocol buffers and caches and applies default settings. out_buffer[0] is
        /// set to 0xA5 here once; the Send overloads never rewrite it, so that first byte is the
        /// same for every request.
        /// </summary>
        public AnvizFPDevice() : base() {
            if (this.status == null)
                this.status = new TADeviceStatus();
            if (this.settings == null)
                this.settings = new TADeviceSettings();
            auto_update_enabled = false;
            // A 512-byte request buffer and a 600-byte reply buffer; the largest fixed reply used
            // here, 362 bytes for a full record batch, fits in the latter.
            this.out_buffer = new byte[512];
            this.in_buffer = new byte[600];
            this.settings.IP = "192.168.0.218";
            out_buffer[0] = 0xA5;
            this.settings.ID = 1;
            // Caches sized for time zone ids 1 to 32 and access group ids 2 to 16.
            this.timeZones = new TimeZone[32];
            this.accessGroups = new AccessGroup[15];
        }
        /// <summary>
        /// this() always leaves settings non-null, so in practice the name is assigned to the
        /// existing settings object.
        /// </summary>
        public AnvizFPDevice(string name)
            : this() {
            if (this.settings == null)
                this.settings = new TADeviceSettings(name);
            else
                this.settings.Name = name;
        }

        [XmlIgnore()]
        public DateTime? lastDump = null;
        /// <summary>
        /// Dispose aborts this thread when it is set.
        /// </summary>
        protected Thread scanningThread;

        /// <summary>
        /// A previous connection is closed first. Connect also reads the record summary, so a failed
        /// summary request makes Connect throw.
        /// </summary>
        public override void Connect() {

            if (this.tcpClient != null)
                this.Disconnect();

            // IPv4 only, so settings.IP must be an IPv4 address or a host name that resolves to
            // one.
            this.tcpClient = new TcpClient(AddressFamily.InterNetwork);
            // Socket-level timeouts of 5 seconds; a send or read that times out surfaces as an
            // IOException.
            this.tcpClient.SendTimeout = this.tcpClient.ReceiveTimeout = 5000;
            // Blocks until connected; a refused or unreachable device makes Connect throw before
            // any stream exists.
            this.tcpClient.Connect(this.settings.IP, this.tcp_port);

            // Get the stream
            network_stream = tcpClient.GetStream();
            // Each read in the Send loops waits at most 3 seconds before throwing an IOException.
            network_stream.ReadTimeout = 3000;

            // fetch additional info
            this.GetRecordSummary();
        }


        /// <summary>
        /// Closes the stream first, then the client.
        /// </summary>
        public override void Disconnect() {
            if (this.network_stream != null)
                this.network_stream.Close();
            // Closing the tcpClient instance does not close the network stream.
            tcpClient.Close();
        }


        #region Communication

        

        /// <summary>
        /// Returns the serial number as a decimal string, or "0" when the request fails.
        /// </summary>
        public override string GetSerialNumber() {
            uint result = 0;

            try {
                // The device type is needed to pick the strategy and is fetched only once per
                // instance.
                if (this.device_type_code == null)
                    this.GetDeviceType();

                // These two models return settings.ID as their serial instead of querying the
                // device.
                if (device_type_code == "TC500" || device_type_code == "TC550")
                    this.sn = result = this.settings.ID;
                else {
                    // Serial bytes 17 to 20 of the 27-byte reply are big-endian; 00 00 01 02 gives
                    // 258.
                    Send(0x24, 27, 27);
                    result = (uint)in_buffer[20];
                    result |= (uint)in_buffer[19] << 8;
                    result |= (uint)in_buffer[18] << 16;
                    result |= (uint)in_buffer[17] << 24;
                    this.sn = result;
                }
            }
            catch (System.IO.IOException) {
            }
            catch (Exception) {
                // IO failures leave the flag alone, so only protocol-level errors mark the command
                // as unsupported.
                supports_GetSerialNumber = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Queries command 0x48 and caches the model code in device_type_code.
        /// </summary>
        public string GetDeviceType() {
            Send(0x48, 19, 19);
            String str = "";
            // The code is read from bytes 9 to 16 and stops at the first zero byte, so it holds at
            // most 8 characters, one per byte.
            for (int i = 9; i <= 16; i++) {
                if (in_buffer[i] == 0) break;
                str += (char)in_buffer[i];
            }
            device_type_code = str;
            return device_type_code;
        }


        /// <summary>
        /// Parses the 29-byte info set 1 reply at fixed offsets: firmware at 9 to 16, sleep time at
        /// 20, language at 22, attendance state at 24 and command version at 25.
        /// </summary>
        public void GetInfoSet1() {
            Send(0x30, 29, 29);
            int _ptr = 9;
            // Capacity and maximum are both 8, exactly the eight appends below. Unlike
            // GetDeviceType, zero bytes are appended as characters rather than ending the text.
            StringBuilder sb = new StringBuilder(8, 8);
            for (int i = 0; i < 8; i++) {
                sb.Append((char)in_buffer[_ptr]);
                _ptr++;
            }
            this.FirmwareVersion = sb.ToString();
            // Skips bytes 17 to 19 after the firmware text.
            _ptr += 3;
            this.sleep_time = in_buffer[_ptr++];
            _ptr++;//skip one
            this.language = (Language)in_buffer[_ptr++];
            _ptr++; // skip gmt
            this.attendance_state = in_buffer[_ptr++];
            this.CommandVersion = in_buffer[_ptr++];
        }

        /// <summary>
        /// Reads info set 2 and fires change notifications only for values that differ from the
        /// stored ones.
        /// </summary>
        public void GetInfoSet2() {
            Send(0x32, 26, 26);
            // Lock delay sits at byte 16 of the 26-byte reply.
            if (in_buffer[16] != this.lock_delay) {
                this.lock_delay = in_buffer[16];
                this.NotifyPropertyChanged("LockDelay");
            }

            // Door alarm delay sits at byte 21.
            byte b = in_buffer[21];
            if (this.door_alarm_delay != b) {
                this.door_alarm_delay = b;
                this.NotifyPropertyChanged("DoorAlarmDelay");
            }
        }
        /// <summary>
        /// All errors are swallowed; if GetInfoSet1 throws, GetInfoSet2 is not attempted.
        /// </summary>
        public void GetSettings() {
            try {
                GetInfoSet1();
                GetInfoSet2();
            } catch (System.Exception e) {
            }
        }

        /// <summary>
        /// Read-modify-write: the current info set 2 is read first so that every other setting is
        /// written back unchanged.
        /// </summary>
        public void SetDoorAlarmDelay(byte seconds) {
            Send(0x32, 26, 26); // leer la info-set 2
            byte[] out_data = new byte[3 + 12]; // intro de 2 bytes mas 12 bytes de la info-set 2
            int k = 0;
            // Copies reply bytes 9 to 23 so that out_data[k] equals in_buffer[9 + k].
            for (int i = 9; i < 9 + 15; i++)
                out_data[k++] = in_buffer[i];
            // out_data[12] corresponds to in_buffer[21], the byte GetInfoSet2 reads as the door
            // alarm delay.
            out_data[12] = seconds;
            // Command 0x33 writes info set 2 back; the 11-byte reply only acknowledges it.
            Send(0x33, 11, 11, out_data);
        }
        /// <summary>
        /// Same read-modify-write pattern as SetDoorAlarmDelay.
        /// </summary>
        public void SetLockDelay(int seconds) {
            Send(0x32, 26, 26); // leer la info-set 2
            byte[] out_data = new byte[3 + 12]; // intro de 2 bytes mas 12 bytes de la info-set 2
            int k = 0;
            for(int i = 9; i < 9 + 15; i++)
                out_data[k++] = in_buffer[i];
            // out_data[7] corresponds to in_buffer[16], the lock delay byte; the value is
            // truncated, so 300 seconds becomes 44.
            out_data[7] = (byte)seconds;
            Send(0x33, 11, 11, out_data);
        }
        /// <summary>
        /// Parses the 38-byte network reply: mask at 9 to 12, MAC at 13 to 18, gateway at 19 to 22,
        /// server address at 23 to 26, then far limit, a 2-byte port, TCP mode and DHCP limit.
        /// </summary>
        public void GetTcpIpInfo() {
            try {
                Send(0x3A, 38, 38);
                int _ptr = 9;
                for (int i = 0; i < 4; i++) {
                    net_mask[i] = in_buffer[_ptr++];
                }
                this.mac_string = "";
                for (int i = 0; i < 6; i++) {
                    this.mac_address[i] = in_buffer[_ptr++];
                    if (i > 0)
                        this.mac_string += "-";
                    // Uppercase two-digit hex with hyphens between bytes, for example
                    // 00-1A-2B-3C-4D-5E.
                    this.mac_string += this.mac_address[i].ToString("X2");
                }
                this.default_gw = new IPAddress((long)SerializationToolbox.GetUint(in_buffer, ref _ptr, 4, true));
                this.server_ip = new IPAddress((long)SerializationToolbox.GetUint(in_buffer, ref _ptr, 4, true));
                // Far limit at byte 27, port at 28 and 29, TCP mode at 30, DHCP limit at 31.
                this.far_limit = in_buffer[_ptr++];
                this.port = SerializationToolbox.GetUint(in_buffer, ref _ptr, 2);
                this.tcp_mode = in_buffer[_ptr++];
                this.dhcp_limit = in_buffer[_ptr++];
                // Only MAC is announced, since it is the only one of these values shown as a
                // configurable property.
                this.NotifyPropertyChanged("MAC");

            } catch (System.Exception e) {
                // Any failure, including IO errors, marks the command unsupported, and the values
                // already parsed stay in place.
                supports_GetTcpInfo = false;
            }
        }

        /// <summary>
        /// Returns summary of records in device.
        /// </summary>
        /// <returns>RecordSummary</returns>
        public RecordSummary GetRecordSummary() {
            // The 29-byte reply holds the 9-byte header, six 3-byte counters and 2 trailing bytes.
            Send(0x3c, 29, 29);
            int ptr = 9;
            // Replaces the cached summary that the download methods and count properties read.
            this.last_record_summary = new RecordSummary(this.in_buffer, ref ptr);
            BACloudDaemon.TraceManager.Trace(String.Format("Resumen de registros del dispositivo \"{0}\": Total registros: {1}, Nuevos registros: {2}, Usuarios registrados: {3}, Huellas registradas: {4}...", this.settings.Name, this.last_record_summary.RecordsCount, this.last_record_summary.NewRecordsCount, this.last_record_summary.EnrolledUsers, this.last_record_summary.EnrolledFingerprints), TraceLevel.Verbose);
            return this.last_record_summary;

        }
        /// <summary>
        /// Downloads every stored record; last_integrity_scan is updated only when the download
        /// finishes without an exception.
        /// </summary>
        public TARecord[] DownloadAllRecords(RecordFetchedEventHandler recordFetchedCallback) {
            BACloudDaemon.TraceManager.Trace(String.Format("Extrayendo todos los registros de asistencia del equipo \"{0}\"...", this.settings.Name), TraceLevel.Verbose);
            TARecord[] ret = this.DownloadRecords(false, recordFetchedCallback);
            this.last_integrity_scan = DateTime.Now;
            return ret;
        }
        /// <summary>
        /// Downloads only the records the device reports as new.
        /// </summary>
        public TARecord[] DownloadNewRecords(RecordFetchedEventHandler recordFetchedCallback) {
            BACloudDaemon.TraceManager.Trace(String.Format("Extrayendo los nuevos registros de asistencia del equipo \"{0}\"...", this.settings.Name), TraceLevel.Verbose);
            return this.DownloadRecords(true, recordFetchedCallback);
        }
        /// <summary>
        /// Pulls records in batches of up to 25 with command 0x40, decoding each 14-byte record as
        /// it arrives. The loop stops when the expected count is reached or the device returns an
        /// empty batch.
        /// </summary>
        private TARecord[] DownloadRecords(bool new_records, RecordFetchedEventHandler recordFetchedCallback) {
            // The cached summary is reused as is; it is refreshed only when GetRecordSummary runs,
            // which Connect does.
            if (this.last_record_summary == null)
                this.GetRecordSummary();

            this.record_count = this.last_record_summary.RecordsCount;
            // Bounds the loop by the summary's count, new or total, so records added after the
            // summary are not requested.
            uint countToRead = new_records ? this.last_record_summary.NewRecordsCount : this.last_record_summary.RecordsCount;
            List<TARecord> allRecords = new List<TARecord>((int)countToRead);
            int transactions = 0;
            uint totalDownloadedRecords = 0;
            try {
                while (countToRead > 0) {

                    // The reply carries 12 bytes around the records plus 14 per record. For 60
                    // records the batches are 25, 25 and 10, expecting 362, 362 and 152 bytes.
                    byte many = (byte)((countToRead > 25) ? 25 : countToRead);
                    int expected_bytes = (int)((countToRead > 25) ? 362 : (12 + (countToRead * 14)));
                    byte initFirstTime;
                    // The first request carries 2 when reading new records or 1 when reading all
                    // of them; every later request carries 0.
                    if (transactions == 0)
                        initFirstTime = (byte)(new_records ? 2 : 1);
                    else
                        initFirstTime = 0;

                    Send(0x40, expected_bytes, expected_bytes, initFirstTime, many);
                    transactions++;

                    // The device's own count at byte 9 is clamped to the number requested, so a
                    // bad count cannot make the parser read past the expected frame.
                    int amount = in_buffer[9];
                    if (amount > many)
                        amount = many;
                    // An empty batch ends the download early, returning fewer records than the
                    // summary promised.
                    if (amount == 0)
                        break;
                    // Records start at byte 10, and each AccessRecord constructor advances ptr by
                    // 14.
                    for (int i = 0, ptr = 10; i < amount; i++) {
                        TARecord r = new AccessRecord(this.settings.ID, in_buffer, ref ptr, this.settings.RecordsType, this.settings.TimeShift);
                        totalDownloadedRecords++;
                        // The callback receives each record with the running total so far,
                        // starting at 1.
                        if (recordFetchedCallback != null)
                            recordFetchedCallback.Invoke(r, totalDownloadedRecords);
                        allRecords.Add(r);
                        countToRead--;
                    }
                }
                // Sends command 0x4e after any batch, the command DeleteRecords uses, but with the
                // first data byte set to 1 where DeleteRecords sends 0.
                if (transactions > 0) {
                    Send(0x4e, 0x0e, 0x0e, 1, 0, 0, 0);
                }
            } catch (Exception e) {
                // The error is traced and rethrown, so last_scan is not updated and NewIORecords
                // is not raised.
                BACloudDaemon.TraceManager.Trace(String.Format("Ocurrio un error con el dispositivo \"{0}\" al intentar DownloadRecords(): {1}", this.settings.Name, e.Message), TraceLevel.Error);
                throw e;
            }

            this.last_scan = DateTime.Now;
            TARecord[] ret = allRecords.ToArray();
            // The event receives the same array that is returned to the caller.
            if (allRecords.Count > 0 && NewIORecords != null)
                NewIORecords(this, ret);
            return ret;
        }
        /// <summary>
        /// all_records is always true, so command 0x4e always goes out with a first data byte of 0.
        /// </summary>
        public override void DeleteRecords() {
            bool all_records = true;
            Send(0x4e, 0x0e, 0x0e, (byte)(all_records ? 0x00 : 0x01), 0, 0, 0);
            this.last_record_cleaning = DateTime.Now;
            record_count = 0;
        }
        /// <summary>
        /// Fills the enrolled_users cache from the device and, on request, each user's fingerprint
        /// templates. It always returns null; the results stay in enrolled_users. A rejected 0x72
        /// request flips the character encoding before the exception leaves.
        /// </summary>
        public override User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too) {
            try {
                if (enrolled_users == null)
                    enrolled_users = new TADevice.UserCollection();
                else {
                    // Asking for fingerprints or clear_cache drops existing entries; otherwise
                    // known users are updated in place.
                    if (get_fingerprints_too || clear_cache)
                        this.enrolled_users.Clear();
                }

                if (this.last_record_summary == null)
                    this.GetRecordSummary();

                uint userTally = this.last_record_summary.EnrolledUsers;
                while (userTally > 0) {
                    // Only the first batch, while the remaining count still equals the total,
                    // carries the start flag 1.
                    byte readSeq = (byte)((userTally == this.last_record_summary.EnrolledUsers) ? 0x01 : 0x00);
                    // UNICODE users take 40 bytes each and ANSI users 30, so a batch holds 8 or 12
                    // users respectively.
                    byte userCount = (byte)((this.settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE) ? ((userTally >= 8) ? 8u : userTally) : ((userTally >= 12) ? 12u : userTally));
                    // min and max are the reply sizes for ANSI and UNICODE entries. For 8 users
                    // they are 252 and 332; for 12 users, 372 and 492.
                    int min = 12 + userCount * 30; // ansi usr info
                    int max = 12 + userCount * 40; // unicode usr info

                    uint in_frame_bytes = this.Send(0x72, min, max, readSeq, userCount);
                    // The encoding is detected from the reply length before the users are parsed,
                    // so this same reply is decoded with the width the device actually used.
                    if (in_frame_bytes == min && settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE)
                        settings.Encoding = TADeviceSettings.EncodingTypes.ANSI;
                    else if (in_frame_bytes == max && settings.Encoding != TADeviceSettings.EncodingTypes.UNICODE)
                        settings.Encoding = TADeviceSettings.EncodingTypes.UNICODE;

                    // The user count at byte 9 is clamped to the size requested; zero ends the
                    // loop early.
                    int amount = in_buffer[9];
                    if (amount > userCount)
                        amount = userCount;
                    if (amount == 0)
                        break;
                    for (int i = 0, ptr = 10; i < amount; i++) {
                        // A 5-byte user id precedes each entry, and AnvizUser reads the rest of
                        // the entry in the 0x72 layout.
                        uint userId = SerializationToolbox.GetUint(in_buffer, ref ptr, 5);
                        if (this.enrolled_users.ContainsKey(userId)) {
                            ((AnvizUser)this.enrolled_users[userId]).Update(in_buffer, ref ptr, 0x72, (settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE));
                        } else {
                            enrolled_users.Add(userId, new AnvizUser(userId, in_buffer, ref ptr, 0x72, (settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE), this));
                        }
                        userTally--;
                    }
                   
                }

                // One 0x44 request per enrolled finger of every cached user.
                if (get_fingerprints_too) {
                    uint fingerprint_tally = 0;
                    foreach (AnvizUser user in enrolled_users.Values) {
                        // Fingers are numbered from 1 and bounded by both 10 and
                        // FingerprintsPerUser.
                        for (int finger = 0x01; finger <= 0x0A && finger <= this.FingerprintsPerUser; finger++) {
                            uint fingerprintMask = 0x01;
                            // Finger n maps to bit n - 1 of the enrolled mask, so finger 3 tests
                            // 0x04.
                            if (finger > 1)
                                fingerprintMask = 0x01u << (finger -1);

                            if ((user.EnrolledFingerprints & fingerprintMask) == 0) continue;

                            // Request body: a zero byte, the user id as 4 big-endian bytes, then
                            // the finger number.
                            byte[] in_data = new byte[6];
                            in_data[0] = 0x00;
                            for (int i = 1, shift = 24; i < 5; i++) {
                                in_data[i] = (byte)((user.ID >> shift) & 0xFF);
                                shift -= 8;
                            }
                            in_data[5] = (byte)(finger); // huella 01, 02, ..., 10
                            // The 349-byte reply carries the template starting at byte 9.
                            this.Send(0x44, 349, 349, in_data);
                            // Templates are stored at index finger - 1, the same slot numbering
                            // WriteFingerprint uses.
                            if(user.Fingerprints == null) 
                                user.Fingerprints = new Fingerprint[10];
                            if(user.Fingerprints[finger - 1] == null)
                                user.Fingerprints[finger - 1] = new Fingerprint(user.ID, (uint)finger, in_buffer, 9);
                            else
                                user.Fingerprints[finger - 1].UpdateTemplate(in_buffer, 9);
                            fingerprint_tally++;
                        }
                    }
                }
                // Recorded only after users and any fingerprints were read without error.
                this.last_user_backup = DateTime.Now;
            } catch (NackResponseException e) {
                // The next call will use the other encoding; the replacement exception reports
                // both the old and the new one.
                TADeviceSettings.EncodingTypes old_encoding = this.settings.Encoding;
                if (this.settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE)
                    this.settings.Encoding = TADeviceSettings.EncodingTypes.ANSI;
                else
                    this.settings.Encoding = TADeviceSettings.EncodingTypes.UNICODE;
                throw new Exception(String.Format("El dispositivo '{0}' rechazo el comando 0x72 utilizando la codificacion '{1}'. Se ha cambiado automaticamente la codificacion de caracteres a '{2}'", this.settings.Name, old_encoding, this.settings.Encoding));
            }

            // Reached only on success, since the catch always rethrows.
            this.last_scan = DateTime.Now;
            try {
                // Exceptions thrown by event handlers are swallowed so they cannot fail the
                // download.
                if (get_fingerprints_too && (EmployeesListChanged != null))
                    EmployeesListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
            } catch (System.Exception e) { }
            return null;
        }

        /// <summary>
        /// Refreshes the templates of one cached user, using the same per-finger requests as
        /// GetAllUsers. The user must already be in enrolled_users, so GetAllUsers has to run
        /// first.
        /// </summary>
        public override void DownloadAndCacheFingerprints(uint user_id) {
            // No user list has been loaded yet.
            if (enrolled_users == null)
                throw new Exception(String.Format("No se puede obtener las huellas del usuarios {0} ya que no se conocen las huellas enroladas. Asegurese de llamar a GetUsers(...) obtener las huellas.", user_id));
            if (!enrolled_users.ContainsKey(user_id))
                throw new Exception(String.Format("El equipo no contiene un usuario con el id {0}. Pruebe llamar a GetUsers() previamente.", user_id));

            AnvizUser user = (AnvizUser)enrolled_users[user_id];
            // Only fingers whose bit is set in EnrolledFingerprints are requested.
            for (int finger = 0x01; finger <= 0x0A && finger <= this.FingerprintsPerUser; finger++) {
                uint fingerprintMask = 0x01;
                if (finger > 1)
                    fingerprintMask = 0x01u << (finger - 1);

                if ((user.EnrolledFingerprints & fingerprintMask) == 0) continue;

                byte[] in_data = new byte[6];
                in_data[0] = 0x00;
                for (int i = 1, shift = 24; i < 5; i++) {
                    in_data[i] = (byte)((user.ID >> shift) & 0xFF);
                    shift -= 8;
                }
                in_data[5] = (byte)(finger); // huella 01, 02, ..., 10
                this.Send(0x44, 349, 349, in_data);
                if (user.Fingerprints == null)
                    user.Fingerprints = new Fingerprint[10];
                if (user.Fingerprints[finger - 1] == null)
                    user.Fingerprints[finger - 1] = new Fingerprint(user.ID, (uint)finger, in_buffer, 9);
                else
                    user.Fingerprints[finger - 1].UpdateTemplate(in_buffer, 9);
            }
        }

        /// <summary>
        /// Body: a zero byte, the user id as 4 big-endian bytes, then 0xFF in the finger position.
        /// </summary>
        public override void DeleteUser(uint userid) {
            byte[] in_data = new byte[6];
            in_data[0] = 0x00;
            for (int i = 1, shift = 24; i < 5; i++) {
                in_data[i] = (byte)((userid >> shift) & 0xFF);
                shift -= 8;
            }
            in_data[5] = 0xFF;

            Send(0x4C, 0x0B, 0x0B, in_data);
            // The cache entry is removed only after the device acknowledged the delete, because a
            // failed Send throws first.
            if (enrolled_users != null)
                this.enrolled_users.Remove(userid);
        }


        /// <summary>
        /// Changes only the cached user object; nothing is sent to the device until the user is
        /// uploaded again. Unknown ids are ignored.
        /// </summary>
        public void AllowAccessToEmployee(uint employee_id) {
            if (!enrolled_users.ContainsKey(employee_id))
                return;
            AnvizUser user = (AnvizUser)this.enrolled_users[employee_id];
            user.AttendanceMode = DefaultAttendanceMode;
            user.Group = 1;
        }
        /// <summary>
        /// Sets attendance mode 3 on the cached user only, leaving Group unchanged; unknown ids are
        /// ignored.
        /// </summary>
        public void DenyAccessToEmployee(uint employee_id) {
            if (!enrolled_users.ContainsKey(employee_id))
                return;
            AnvizUser user = (AnvizUser)this.enrolled_users[employee_id];
            user.AttendanceMode = 3;

        }

        /// <summary>
        /// 0xFFF only needs to be non-zero to upload fingerprints, and one retry allows a second
        /// attempt after an encoding switch.
        /// </summary>
        public override void Enroll(User new_user) {
            this.UploadEmployeeInfo(new AnvizUser(new_user, this), 0xFFF, 1);
        }
        /// <summary>
        /// Only the short name and admin flag are taken from the master data, and no fingerprints
        /// are sent. The user must already be cached.
        /// </summary>
        public override void UpdateUserData(User user_master_data) {
            AnvizUser user = (AnvizUser)this.enrolled_users[user_master_data.ID];
            user.ShortName = user_master_data.ShortName;
            user.IsAdmin = user_master_data.IsAdmin;
            this.UploadEmployeeInfo(user, 0, 1);
        }
        /// <summary>
        /// Serializes one user for command 0x73 in the layout of the current encoding, uploads the
        /// fingerprints if asked, then updates the cache. A rejection may switch the encoding and
        /// retry, up to retries more times.
        /// </summary>
        public void UploadEmployeeInfo(AnvizUser employee, uint fingerprints_to_upload, int retries) {
            try {
                int ptr;

                // UNICODE reserves 20 bytes for the name and ANSI 10, giving frames of 41 and 31
                // bytes.
                byte[] data = new byte[settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE ? 41 : 31];
                // Two leading bytes, then the user id big-endian in bytes 2 to 5.
                data[0] = 0x01;
                data[1] = 0x00;
                ptr = 2;
                for (int shift = 24; ptr <= 5; ptr++) {
                    data[ptr] = (byte)((employee.ID >> shift) & 0xFF);
                    shift -= 8;
                }

                // offsets 6,7,8 -> Passcode
                if (employee.Passcode == null || employee.Passcode == "") {
                    // Three 0xFF bytes mark a user with no passcode.
                    data[6] = data[7] = data[8] = 0xFF;
                } else {
                    // The digit count goes in the high nibble of byte 6 and the value in the
                    // remaining 20 bits. "1234" gives 40 04 D2. A non-numeric passcode throws
                    // FormatException, which the Nack handler does not catch.
                    int password = int.Parse(employee.Passcode);
                    data[6] = (byte)((employee.Passcode.Length << 4) | (password >> 16));
                    data[7] = (byte)((password >> 8) & 0x000000FF);
                    data[8] = (byte)(password & 0x000000FF);
                }

                //offset 9,10,11,12 -> card code
                if (employee.CardCode > 0) {
                    // Card code in bytes 9 to 12, big-endian.
                    int shift = 24;
                    for (ptr = 9; ptr <= 12; ptr++) {
                        data[ptr] = (byte)((employee.CardCode >> shift) & 0xFFL);
                        shift -= 8;
                    }
                } else {
                    // A card code of zero means no card, encoded as four 0xFF bytes. Both branches
                    // leave ptr at 13.
                    for (ptr = 9; ptr <= 12; ptr++)
                        data[ptr] = 0xFF;
                }

                //offset 13....(23 para unicode) -> EmployeeName (cortado a 10 chars)... se rellena con zeros o se complementa con espacios
                if (employee.ShortName == null || employee.ShortName == "") {
                    // An empty name zero-fills the whole name field, so ptr ends at 33 for UNICODE
                    // or 23 for ANSI.
                    for (int i = 0, len = settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE ? 20 : 10; i < len; i++)
                        data[ptr++] = 0x00;
                } else {
                    // Names longer than 10 characters are cut to 10.
                    string shortname = (employee.ShortName != null && employee.ShortName.Length > 10) ? employee.ShortName.Substring(0, 10) : employee.ShortName;
                    if (settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE) {
                        // Encoding.Unicode writes little-endian UTF-16, so each pair is swapped
                        // below to big-endian. "Ana" becomes 00 41 00 6E 00 61 followed by 14 zero
                        // bytes.
                        System.Text.Encoding.Unicode.GetBytes(shortname, 0, shortname.Length, data, ptr);
                        int max = ptr + shortname.Length * 2;
                        // ptr ends 20 bytes past the name start whatever the name length.
                        for (int len = ptr + 20; ptr < len; ptr += 2) {
                            if (ptr < max ) {
                                byte b = data[ptr];
                                data[ptr] = data[ptr + 1];
                                data[ptr + 1] = b;
                            } else {
                                data[ptr] = 0x00;
                                data[ptr +1 ] = 0x00;
                            }
                        }

                    } else {
                        // One byte per character, the low byte of each UTF-16 unit, zero-padded to
                        // 10 bytes.
                        for (int i = 0, len = 10; i < len; i++) // EmployeeCode ... al principio era un campo CodeName[10], pero ni idea que se habria de poner ahi.
                        {
                            if (i < shortname.Length) {
                                data[ptr++] = (byte)shortname[i];
                            } else {
                                data[ptr++] = 0x00;
                            }
                        }
                    }
                }
                // Eight trailing bytes complete the frame at exactly 41 or 31 bytes.
                data[ptr++] = 0x00; // password verification type
                data[ptr++] = (byte)employee.Group;
                data[ptr++] = (byte)employee.AttendanceMode;
                data[ptr++] = 0x00;
                data[ptr++] = 0x00; // CardType (low density)
                data[ptr++] = 0x00; // door driver type (normal type)
                data[ptr++] = 0x00;
                data[ptr++] = employee.SpecialInfoByte;

                // The 13-byte reply only acknowledges the upload.
                Send(0x73, 13, 13, data);

                // Counts successful uploads per encoding, which the Nack handler uses to decide
                // whether to switch.
                if (settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE)
                    unicode_transactions++;
                else if (settings.Encoding == TADeviceSettings.EncodingTypes.ANSI)
                    ansi_transactions++;

                // Slot i is uploaded as finger i + 1; empty slots are skipped. A rejected
                // fingerprint also lands in the Nack handler and re-sends the whole user.
                if (fingerprints_to_upload > 0 && employee.Fingerprints != null && employee.Fingerprints.Length > 0) {
                    for (uint i = 0; i < FingerprintsPerUser && i < employee.Fingerprints.Length; i++) {
                        if (employee.Fingerprints[i] == null) continue;
                        Fingerprint f = employee.Fingerprints[i];
                        this.WriteFingerprint(employee.ID, f, i);
                    }
                }
                // The cache receives the uploaded object itself, or updates the existing entry
                // from it.
                employee.Device = this;
                if (this.enrolled_users == null) {
                    this.enrolled_users = new TADevice.UserCollection();
                    this.enrolled_users.Add(employee.ID, employee);
                } else if (this.enrolled_users.ContainsKey(employee.ID))
                    ((AnvizUser)this.enrolled_users[employee.ID]).Update(employee);
                else
                    this.enrolled_users.Add(employee.ID, employee);
            } catch (NackResponseException e) {
                // Cambiar la codificacion y reintentar.
                if (this.settings.Encoding == TADeviceSettings.EncodingTypes.UNICODE && this.unicode_transactions == 0)
                    this.settings.Encoding = TADeviceSettings.EncodingTypes.ANSI;
                else if(this.ansi_transactions == 0)
                    this.settings.Encoding = TADeviceSettings.EncodingTypes.UNICODE;

                // Each retry re-serializes the whole record with the possibly switched encoding;
                // once retries reach 0, the rejection is rethrown.
                if (retries > 0) {
                    UploadEmployeeInfo(employee, fingerprints_to_upload, retries - 1);
                } else {
                    throw e;
                }
            }
        }
        /// <summary>
        /// Sends one template with command 0x45: a 5-byte user id, the finger number slot + 1 in
        /// byte 5, and the template from byte 6. A template shorter than 338 bytes leaves the rest
        /// zero.
        /// </summary>
        public override void WriteFingerprint(uint userid, Fingerprint fingerprint, uint slot) {
            byte[] data = new byte[344];

            SerializationToolbox.WriteToBuffer(userid, data, 0, 5, true);

            // Slots are zero-based here while the device numbers fingers from 1.
            data[5] = (byte)(slot + 1);
            for (int i = 0, j = 6; i < fingerprint.Template.Length; ) {
                data[j] = fingerprint.Template[i];
                i++;
                j++;
            }
            Send(0x45, 11, 11, data);
        }
        /// <summary>
        /// Command 0x4D with no body; the enrolled_users cache is left unchanged.
        /// </summary>
        public void ClearAllUsersData() {
            Send(0x4D, 11, 11);
        }
        /// <summary>
        /// Bytes 9 to 14 hold year minus 2000, month, day, hour, minute and second; out-of-range
        /// values make the DateTime constructor throw.
        /// </summary>
        public override DateTime GetCurrentTimeAndDate() {
            Send(0x38, 17, 17);
            return new DateTime(in_buffer[9] + 2000, in_buffer[10], in_buffer[11], in_buffer[12], in_buffer[13], in_buffer[14]);
        }
        /// <summary>
        /// Same as DownloadAllRecords without a callback.
        /// </summary>
        public override TARecord[] GetAllRecords() {
            TARecord[] rs = DownloadRecords(false, null);
            this.last_integrity_scan = DateTime.Now;
            return rs;
        }
        public override TARecord[] GetNewRecords() {
            return DownloadRecords(true, null);
        }
        /// <summary>
        /// Year is sent as an offset from 2000 in one byte, then month, day, hour, minute and
        /// second.
        /// </summary>
        public override void SyncTimeAndDate(DateTime now) {
            if (!this.Connected)
                this.Connect();
            Send(0x39, 11, 11, (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second);
            // Records the time that was sent, not the device's time.
            this.lastTimeSync = now;
        }

        /// <summary>
        /// Reads the network block over the given stream and writes it back with command 0x3b,
        /// changing only byte 25 of the block to zero.
        /// </summary>
        public void GetIpConfig(NetworkStream stream) {
            Send(0x3A, 38, stream);
            // Copies reply bytes 9 to 35 into data before modifying it.
            byte[] data = new byte[3 + 24]; // 2 bytes de transaccion, 1 byte de tamaño, 24 bytes de config ip
            int i = 0, j = 9;
            for (i = 0; i < 27; i++)
                data[i] = in_buffer[j++];
            data[25] = 0;
            Send(stream, 0x3b, 0x0b, data);
        }
        public void ResetToFactoryDefaults(NetworkStream stream) {
        }
        public bool SetIpConfig(byte[] ip_adress, byte[] network_mask, byte[] default_gw, byte[] server_address, bool client_mode) {
            return false;
        }
       
        /// <summary>
        /// Zone ids run from 1 to 32. A zone equal to the cached one is not re-sent, and the cache
        /// is updated only after the device acknowledged it.
        /// </summary>
        public void SetTimeZone(byte timeZoneID, TimeZone timeZone) {
            if (timeZoneID <= 0 || timeZoneID > 32)
                throw new Exception("TimeZone ID must range between 1 and 32");
            if (this.timeZones == null)
                this.timeZones = new TimeZone[32];
            if (this.timeZones[timeZoneID - 1] != null && this.timeZones[timeZoneID - 1].Equals(timeZone))
                return;
            // The frame carries the id stored inside timeZone, not timeZoneID.
            Send(0x51, 11, 11, timeZone.GetSerializedData());
            this.timeZones[timeZoneID - 1] = timeZone;

        }

        /// <summary>
        /// Validates the id, builds the group, and sends it only if it differs from the cached one.
        /// </summary>
        public void SetAccessGroup(
                int accessGroupID,
                int timeZone1,
                int timeZone2,
                int timeZone3,
                int timeZone4) {
            if (accessGroupID < 2 || accessGroupID > 16)
                throw new Exception("AccessGroup ID must range between 2 and 16");
            if (this.accessGroups == null)
                this.accessGroups = new AccessGroup[15];
            
            // Group 2 is cached at slot 0 and group 16 at slot 14.
            AccessGroup cached = this.accessGroups[accessGroupID - 2];
            AccessGroup accessGroup = new AccessGroup(accessGroupID, timeZone1, timeZone2, timeZone3, timeZone4);
            if (cached != null && cached.Equals(accessGroup))
                return;
            Send(0x53, 11, 11, accessGroup.GetSerializedData());
            // The cache is updated only after the Send succeeded.
            this.accessGroups[accessGroupID - 2] = accessGroup;
        }

        #endregion

        #region General

        /// <summary>
        /// Writes a bodyless request header into frame and returns its length, 10. For device 1 and
        /// command 0x3C the frame is A5 00 00 00 01 3C 00 00 followed by the checksum.
        /// </summary>
        public static int BuildFrame(uint id, byte command, byte[] frame) {

            frame[0] = 0xA5;
            frame[1] = (byte)((id >> 24) & 0xFF);
            frame[2] = (byte)((id >> 16) & 0xFF);
            frame[3] = (byte)((id >> 8) & 0xFF);
            frame[4] = (byte)((id) & 0xFF);
            frame[5] = command;
            frame[6] = frame[7] = 0x00;
            // Checksum over the first 8 bytes, stored low byte first.
            ushort crc = AnvizCrcCalculator.GetCRC16(frame, 8);
            frame[8] = (byte)(crc & 0xFF);
            frame[9] = (byte)((crc >> 8) & 0xFF);

            return 10;
        }

        /// <summary>
        /// Sends a request with no body and returns the reply length, which must equal
        /// min_response_length or max_response_length. A zero-byte read triggers one
        /// reconnect-and-resend. IO errors become CommunicationException and NACKs propagate
        /// unchanged.
        /// </summary>
        protected uint Send(byte command, int min_response_length, int max_response_length) {
            this.total_transactions++;

            if (!this.Connected)
                this.Connect();

            // Device id big-endian in bytes 1 to 4; byte 0 was set to 0xA5 by the constructor.
            out_buffer[1] = (byte)((this.settings.ID >> 24) & 0xFF);
            out_buffer[2] = (byte)((this.settings.ID >> 16) & 0xFF);
            out_buffer[3] = (byte)((this.settings.ID >> 8) & 0xFF);
            out_buffer[4] = (byte)((this.settings.ID) & 0xFF);
            out_buffer[5] = command;
            // A zero body length.
            out_buffer[6] = out_buffer[7] = 0x00;
            ushort crc = AnvizCrcCalculator.GetCRC16(out_buffer, 8);
            out_buffer[8] = (byte)(crc & 0xFF);
            out_buffer[9] = (byte)((crc >> 8) & 0xFF);

            // limpiar buffer de lectura si es necesario
            if (this.network_stream.DataAvailable)
                this.network_stream.Read(in_buffer, 0, in_buffer.Length);

            // Two failures end the attempts. After that the code still reaches the length check,
            // which throws unless enough bytes arrived.
            int max_retries = 2;
            byte failed_attempts = 0;
            bool success = false;
            bool resend = true;

            int received_byte_count = 0;

            do {
                try {
                    received_byte_count = 0;
                    // Each new attempt rewrites the request and reads the reply from the start of
                    // in_buffer.
                    network_stream.Write(out_buffer, 0, 10);
                    // A read that returns 0 bytes counts as one failed attempt. With max_retries =
                    // 2, the request is re-sent over a fresh connection at most once, and its
                    // reply is read from the start.
                    while (received_byte_count < min_response_length && failed_attempts < max_retries) {
                        int read_count = network_stream.Read(in_buffer, received_byte_count, in_buffer.Length - received_byte_count);
                        received_byte_count += read_count;
                        if (read_count == 0) {
                            failed_attempts++;
                            if (failed_attempts < max_retries) {
                                if (resend) {
                                    resend = false;
                                    byte[] request = (byte[])out_buffer.Clone(); // Connect sends its own command
                                    this.Connect();
                                    received_byte_count = 0;
                                    network_stream.Write(request, 0, 10);
                                }
                            }
                        } else if (received_byte_count >= 6) {
                            // A valid reply echoes the command with the top bit set, such as 0xBC
                            // for 0x3C, and has ACK_SUCCESS at byte 6.
                            if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS)) {
                                throw new NackResponseException(command);
                            }
                        }
                    }

                    // success stays false when the attempts ran out, which ends the loop.
                    if (failed_attempts < max_retries)
                        success = true;

                } catch (System.IO.IOException e) {
                    // Timeouts and socket errors are reported as a communication failure naming
                    // the device and its address.
                    throw new CommunicationException(string.Format("Ocurrio un error al intentar establecer comunicacion con el equipo \"{0}\" ({1}): {2}. Verifique que el equipo se encuentre encendido, o intente reiniciarlo.", this.settings.Name, this.settings.IP, e.Message));
                } catch (NackResponseException e) {
                    throw e;
                } catch (Exception e) {
                    // Any other error counts as a failed attempt and, while attempts remain,
                    // re-sends the whole request.
                    failed_attempts++;
                }
            } while (!success && failed_attempts < max_retries);


            // Frames whose command byte is 0xDF are dropped 25 bytes at a time by shifting the
            // rest down; with 387 bytes, dropping one leaves 362.
            while (in_buffer[5] == 0xDF) {
                if (received_byte_count > 25) {
                    for (int i = 0, src = 25, max = (received_byte_count - 25); i < max; i++, src++)
                        in_buffer[i] = in_buffer[src];
                    received_byte_count -= 25;
                } else {
                    received_byte_count = network_stream.Read(in_buffer, 0, in_buffer.Length);
                }
            }

            // Only the two declared sizes are accepted; the message reports the minimum.
            if (received_byte_count != min_response_length && received_byte_count != max_response_length)
                throw new UnexpectedResponseLength(command, received_byte_count, min_response_length);
            

            this.successful_transactions++;

            return (uint)received_byte_count;
        }
        /// <summary>
        /// Variant for an explicit stream: no reconnect and no retry. A closed connection or a NACK
        /// throws immediately, and the reply must be exactly expected_response_length bytes.
        /// </summary>
        protected uint Send(byte command, int expected_response_length, NetworkStream stream) {
            this.total_transactions++;

            out_buffer[1] = (byte)((this.settings.ID >> 24) & 0xFF);
            out_buffer[2] = (byte)((this.settings.ID >> 16) & 0xFF);
            out_buffer[3] = (byte)((this.settings.ID >> 8) & 0xFF);
            out_buffer[4] = (byte)((this.settings.ID) & 0xFF);
            out_buffer[5] = command;
            out_buffer[6] = out_buffer[7] = 0x00;
            ushort crc = AnvizCrcCalculator.GetCRC16(out_buffer, 8);
            out_buffer[8] = (byte)(crc & 0xFF);
            out_buffer[9] = (byte)((crc >> 8) & 0xFF);

            // limpiar buffer de lectura si es necesario
            if (stream.DataAvailable)
                stream.Read(in_buffer, 0, in_buffer.Length);
            // The body length bytes are zero, so the frame is 10 bytes.
            stream.Write(out_buffer, 0, 10);

            // deserializar la respuesta
            int byte_count = 0;
            // A reply that keeps coming past the expected length is accepted into in_buffer, and
            // the exact-length check below then rejects it.
            while (byte_count < expected_response_length) {
                int read_count = stream.Read(in_buffer, byte_count, in_buffer.Length - byte_count);
                if (read_count == 0) // the device closed the connection
                    throw new UnexpectedResponseLength(command, byte_count, expected_response_length);
                byte_count += read_count;
                if (byte_count >= 6) {
                    if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS))
                        throw new NackResponseException(command);
                }
            }
            // Same 0xDF frame stripping as the other overloads, followed by a second
            // acknowledgement check on the remaining frame.
            while (in_buffer[5] == 0xDF) {
                if (byte_count > 25) {
                    for (int i = 0, src = 25, max = (byte_count - 25); i < max; i++, src++)
                        in_buffer[i] = in_buffer[src];
                    byte_count -= 25;
                } else {
                    byte_count = stream.Read(in_buffer, 0, in_buffer.Length);
                }
            }

            if (byte_count >= 6) {
                if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS))
                    throw new NackResponseException(command);
            }
            if (byte_count != expected_response_length)
                throw new UnexpectedResponseLength(command, byte_count, expected_response_length);

            this.successful_transactions++;
            return (uint)byte_count;
        }
        /// <summary>
        /// Sends a request with a body; the body length is written big-endian in bytes 6 and 7 and
        /// the checksum covers header and body. Two failed attempts end the loop, and the reply
        /// must match one of the two sizes.
        /// </summary>
        protected uint Send(byte command, int min_response_length, int max_response_length, params byte[] data) {
            this.total_transactions++;

            if (!this.Connected)
                this.Connect();

            out_buffer[1] = (byte)((this.settings.ID >> 24) & 0xFF);
            out_buffer[2] = (byte)((this.settings.ID >> 16) & 0xFF);
            out_buffer[3] = (byte)((this.settings.ID >> 8) & 0xFF);
            out_buffer[4] = (byte)((this.settings.ID) & 0xFF);
            out_buffer[5] = command;
            // A 13-byte body, for example, gives 00 0D.
            out_buffer[6] = (byte)((data.Length >> 8) & 0xFF);
            out_buffer[7] = (byte)((data.Length) & 0xFF);

            int out_buffer_ptr = 8;
            for (int i = 0; i < data.Length; i++) {
                out_buffer[out_buffer_ptr] = data[i];
                out_buffer_ptr++;
            }
            // The checksum covers everything written so far, and out_buffer_ptr ends at 10 plus
            // the body length.
            ushort crc = AnvizCrcCalculator.GetCRC16(out_buffer, out_buffer_ptr);
            out_buffer[out_buffer_ptr++] = (byte)(crc & 0xFF);
            out_buffer[out_buffer_ptr++] = (byte)((crc >> 8) & 0xFF);

            // limpiar buffer de lectura si es necesario
            if (this.network_stream.DataAvailable)
                this.network_stream.Read(in_buffer, 0, in_buffer.Length);

            int max_retries = 2;
            int failed_attempts = 0;
            bool success = false;
            bool resend = false;

            int received_byte_count = 0;

            do {
                try {
                    received_byte_count = 0;
                    // Each attempt re-sends the full frame and reads the reply from the start of
                    // in_buffer.
                    network_stream.Write(out_buffer, 0, out_buffer_ptr);
                    while (received_byte_count < min_response_length && failed_attempts < max_retries) {
                        int read_count = network_stream.Read(in_buffer, received_byte_count, in_buffer.Length - received_byte_count);
                        received_byte_count += read_count;
                        if (read_count == 0) {
                            failed_attempts++;
                            if (failed_attempts < max_retries) {
                                if (resend) {
                                    resend = false;
                                    this.Connect();
                                    network_stream.Write(out_buffer, 0, out_buffer_ptr);
                                }
                            }
                        } else if (received_byte_count >= 6) {
                            if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS)) {
                                throw new NackResponseException(command);
                            }
                        }
                    }

                    if (failed_attempts < max_retries)
                        success = true;

                } catch (NackResponseException e) {
                    throw e;
                } catch (Exception e) {
                    // Any error other than a NACK counts as a failed attempt, and the request is
                    // written again while attempts remain.
                    failed_attempts++;
                }
            } while (!success && failed_attempts < max_retries);

            // Drops leading 0xDF frames 25 bytes at a time, then checks the acknowledgement of the
            // remaining frame again.
            while (in_buffer[5] == 0xDF) {
                if (received_byte_count > 25) {
                    for (int i = 0, src = 25, max = (received_byte_count - 25); i < max; i++, src++)
                        in_buffer[i] = in_buffer[src];
                    received_byte_count -= 25;
                } else {
                    received_byte_count = this.network_stream.Read(in_buffer, 0, in_buffer.Length);
                }
            }

            if (received_byte_count >= 6) {
                if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS))
                    throw new NackResponseException(command);
            }
            // The minimum is reported in the exception message even when two sizes were allowed.
            if (received_byte_count != min_response_length && received_byte_count != max_response_length)
                throw new UnexpectedResponseLength(command, received_byte_count, min_response_length);

            this.successful_transactions++;

            return (uint)received_byte_count;
        }
        /// <summary>
        /// Body-carrying variant for an explicit stream; connects this.network_stream if needed,
        /// but all traffic uses stream.
        /// </summary>
        protected uint Send(NetworkStream stream, byte command, int expected_response_length, params byte[] data) {
            this.total_transactions++;

            if (!this.Connected)
                this.Connect();

            out_buffer[1] = (byte)((this.settings.ID >> 24) & 0xFF);
            out_buffer[2] = (byte)((this.settings.ID >> 16) & 0xFF);
            out_buffer[3] = (byte)((this.settings.ID >> 8) & 0xFF);
            out_buffer[4] = (byte)((this.settings.ID) & 0xFF);
            out_buffer[5] = command;
            out_buffer[6] = (byte)((data.Length >> 8) & 0xFF);
            out_buffer[7] = (byte)((data.Length) & 0xFF);

            int out_buffer_ptr = 8;
            for (int i = 0; i < data.Length; i++) {
                out_buffer[out_buffer_ptr] = data[i];
                out_buffer_ptr++;
            }
            ushort crc = AnvizCrcCalculator.GetCRC16(out_buffer, out_buffer_ptr);
            out_buffer[out_buffer_ptr++] = (byte)(crc & 0xFF);
            out_buffer[out_buffer_ptr++] = (byte)((crc >> 8) & 0xFF);

            // limpiar buffer de lectura si es necesario
            if (stream.DataAvailable)
                stream.Read(in_buffer, 0, in_buffer.Length);

            // No retry: a zero-byte read or a NACK ends the call with an exception.
            stream.Write(out_buffer, 0, out_buffer_ptr);

            // deserializar la respuesta
            int read_bytes = 0;
            while (read_bytes < expected_response_length) {
                int read_count = stream.Read(in_buffer, read_bytes, in_buffer.Length - read_bytes);
                if (read_count == 0) // the device closed the connection
                    throw new UnexpectedResponseLength(command, read_bytes, expected_response_length);
                read_bytes += read_count;
                if (read_bytes >= 6) {
                    if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS))
                        throw new NackResponseException(command);
                }
            }
            while (in_buffer[5] == 0xDF) {
                if (read_bytes > 25) {
                    for (int i = 0, src = 25, max = (read_bytes - 25); i < max; i++, src++)
                        in_buffer[i] = in_buffer[src];
                    read_bytes -= 25;
                } else {
                    read_bytes = stream.Read(in_buffer, 0, in_buffer.Length);
                }
            }

            if (read_bytes >= 6) {
                if (in_buffer[5] != (command | 0x80) || (in_buffer[6] != ACK_SUCCESS))
                    throw new NackResponseException(command);
            }
            // Exactly expected_response_length bytes must remain after 0xDF frames are stripped.
            if (read_bytes != expected_response_length)
                throw new UnexpectedResponseLength(command, read_bytes, expected_response_length);

            this.successful_transactions++;
            return (uint)read_bytes;
        }
        /// <summary>
        /// Formats the first count bytes as uppercase hex separated by spaces, such as "A5 00 01".
        /// data must hold at least one byte, since data[0] is always read.
        /// </summary>
        private string GetHexString(byte[] data, int count) {
            string res = data[0].ToString("X2");
            for (int i = 1; i < count; i++) {
                res += " " + data[i].ToString("X2");
            }
            return res;
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Aborts any scanning thread, closes the connection and drops settings; later calls that
        /// read settings, ToString included, find it null.
        /// </summary>
        public override void Dispose() {
            if (this.scanningThread != null)
                this.scanningThread.Abort();
            if (this.network_stream != null)
                this.network_stream.Close();
            if (this.tcpClient != null)
                this.tcpClient.Close();
            this.settings = null;
        }
        #endregion
        /// <summary>
        /// Reads the cached user only; a Group above 0 counts as allowed access.
        /// </summary>
        public override bool AccessIsAllowedToUser(uint user_id) {
            return ((AnvizUser)enrolled_users[user_id]).Group > 0;
        }
        /// <summary>
        /// Changes only the cached Group to 1; nothing is sent to the device.
        /// </summary>
        public override void AllowAccessToUser(uint user_id) {
            ((AnvizUser)enrolled_users[user_id]).Group = 1;
        }

        /// <summary>
        /// Changes only the cached Group to 0; nothing is sent to the device.
        /// </summary>
        public override void DenyAccessToUser(uint user_id) {
            ((AnvizUser)enrolled_users[user_id]).Group = 0;
        }

        #region Manejor de Excepciones
        /// <summary>
        /// Progress payload with the total users to fetch and the counts of users and fingerprints
        /// fetched so far.
        /// </summary>
        public class GetUsersProgressEventArgs : EventArgs {
            public uint total_users_to_fetch;
            public uint fetched_users;
            public uint fetched_fingerprints;
            public GetUsersProgressEventArgs(uint total_users_to_fetch, uint fetched_users, uint fetched_fingerprints) {
                this.total_users_to_fetch = total_users_to_fetch;
                this.fetched_users = fetched_users;
                this.fetched_fingerprints = fetched_fingerprints;
            }
        }
        public delegate void GetUsersProgressEventHandler(object sender, GetUsersProgressEventArgs args);

        /// <summary>
        /// Thrown when a reply's length matches none of the sizes accepted for the command, or
        /// arrives short because the connection closed.
        /// </summary>
        public class UnexpectedResponseLength : Exception {
            public UnexpectedResponseLength(byte command, int length, int expected_length)
                : base(String.Format("La respuesta del dispositivo al comando {0} no tiene la logitud esperada. Se recibieron {1} bytes, pero se esperaban {2}", command.ToString("X2"), length, expected_length)) {
            }
        }

        /// <summary>
        /// Thrown when a reply does not echo the command with the top bit set or carries a status
        /// other than ACK_SUCCESS; GetAllUsers and UploadEmployeeInfo react to it by switching the
        /// encoding.
        /// </summary>
        public class NackResponseException : Exception {
            public NackResponseException(byte command)
                : base(String.Format("El dispositio rechazo el comando {0}", command.ToString("X2"))) {
            }
        }
        #endregion

        /// <summary>
        /// Values of the language byte at offset 22 of info set 1.
        /// </summary>
        public enum Language {
            Simplified_Chinese = 0,
            Traditional_Chinese = 1,
            English = 2,
            French = 3,
            Spanish = 4,
            Portuguese = 5,
        }

        /// <summary>
        /// Handler type for NewIORecords, which receives the full batch of downloaded records.
        /// </summary>
        public delegate void NewIORecordsEventHandler(object sender, TARecord[] newRecords);

        public enum SubTypes {
            EP300 = 0,
            T5 = 1,
            T5PRO = 2,
            T50 = 3,
            T60 = 4,
            TC550 = 5,
            VF30 = 6,
            C2 = 7,
        }

        /// <summary>
        /// Returns the configured device name.
        /// </summary>
        public override string ToString() {
            return this.settings.Name;
        }
    }
}
