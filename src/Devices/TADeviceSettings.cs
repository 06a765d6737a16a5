/*
 * Holds one device's persisted configuration, read and written by XmlSerializer: identity and
 * type, network endpoint, scan and user-sync options, and the record-cleaning schedule. Several
 * string properties are parsed by their setters into private runtime arrays or ranges that are not
 * serialized, and parse failures usually leave the previous values in place. The enrolled and
 * frequent user lists are merged into one sorted union, which UserShouldBeEnrolled searches.
 * CreateDevice turns Type into a concrete TADevice linked back to these settings, and
 * CanBeClearedNow tests the current time against the day mask and minute window.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Net;
using RG.BioAcceso.Daemons;

namespace RG.BioAcceso.Devices
{
    public class TADeviceSettings
    {
        public enum RecordCleaningMethods { AfterTransmission, AfterScan }

        public enum EncodingTypes { NA, UNICODE, ANSI }

        // Attributes
        [XmlAttribute] public uint ID;

        /// <summary>
        /// Selects the concrete class in CreateDevice.
        /// </summary>
        [XmlAttribute] public TADevice.Types Type;

        [XmlAttribute] public long LastModified;

        // Elements
        [XmlElement] public string Name;

        [XmlElement] public bool ScanEnabled;

        [XmlElement] public DateTime CommissioningDate;

        [XmlElement] public string Username;

        [XmlElement] public string Password;

        [XmlElement] public RecordCleaningMethods RecordCleaningMethod;

        /// <summary>
        /// The address is reparsed only when the text changes. When parsing fails,
        /// IPAddress.TryParse leaves ip_address null, so a host name keeps its text in IP while
        /// IpAddress returns null.
        /// </summary>
        [XmlElement] public string IP
        {
            get { return ip; }
            set {
                if (value != ip)
                {
                    ip = value;
                    IPAddress.TryParse(value, out ip_address);
                }
            }
        }
        [XmlElement] public int Port { get { return port; } set { port = value; } }
        [XmlIgnore] public IPAddress IpAddress { get { return ip_address; } }

        [XmlElement] public bool IsEnrollDevice;

        [XmlElement] public int ScanFrequency;
        [XmlElement] public int IntegrityScanFrequency;

        [XmlElement] public int UtcOffset;
        [XmlElement] public int TimeShift;
        /// <summary>
        /// Bit n stands for DayOfWeek n, counted from Sunday = 0. For example, 62 = 2 + 4 + 8 + 16
        /// + 32 selects Monday to Friday.
        /// </summary>
        [XmlElement] public int DaysAllowedForCleaning
        {
            get { return days_allowed_for_cleaning; }
            set { days_allowed_for_cleaning = value; }
        }

        [XmlElement] public string TimeWindowAllowedForCleaning
        {
            get { return time_window_allowed_for_cleaning; }
            set
            {
                try
                {
                    // The range is kept only once both ends parse. Until a valid window has been
                    // set it stays null, so CanBeClearedNow returns false.
                    int[] range = new int[2];
                    // Expects "HH:MM-HH:MM" and stores minutes since midnight: "22:30-23:45"
                    // becomes {1350, 1425}. Parts beyond the second dash are ignored, and a
                    // missing part throws inside the try, so the old window is kept.
                    string[] hour_range = value.Split('-');
                    for (int j = 0; j < 2; j++)
                    {
                        string[] hm = hour_range[j].Trim().Split(':');
                        int m = int.Parse(hm[0]) * 60;
                        m += int.Parse(hm[1]);
                        range[j] = m;
                    }
                    time_window_range = range;
                    time_window_allowed_for_cleaning = value;
                }
                catch (Exception) { }
            }
        }

        [XmlElement] public string FrequentUsers
        {
            get { return frequent_users_string; }
            set
            {
                try
                {
                    // Null or empty clears the list. Otherwise every item must parse, or the
                    // string, the array and the merged list all keep their previous values.
                    if (value == null || value == "")
                        frequent_users_array = null;
                    else
                    {
                        string[] IDs = value.Split(',');
                        uint[] parsed = new uint[IDs.Length];
                        for (int i = 0; i < IDs.Length; i++)
                            parsed[i] = uint.Parse(IDs[i]);
                        frequent_users_array = parsed;
                    }
                    frequent_users_string = value;
                    // Called only after a successful parse, so the merged list always reflects
                    // both current arrays.
                    SetEnrolledAndFrequentUsersArray();
                }
                catch (Exception) { }
            }
        }
        [XmlIgnore] public uint[] FrequentUsersArray { get { return frequent_users_array; } }

        [XmlElement] public string RetiredUsers
        {
            get { return retired_users_string; }
            set
            {
                // The string is stored before parsing and there is no try block, so a bad item
                // sends FormatException to the caller with the array partly filled. An empty value
                // gives an empty array rather than null.
                retired_users_string = value;
                if (string.IsNullOrEmpty(value))
                {
                    retired_users_array = new uint[0];
                    return;
                }
                string[] IDs = value.Split(',');
                retired_users_array = new uint[IDs.Length];
                for (int i = 0; i < IDs.Length; i++)
                    retired_users_array[i] = uint.Parse(IDs[i]);
            }
        }
        [XmlIgnore] public uint[] RetiredUsersArray { get { return retired_users_array; } }

        [XmlElement] public string EnrolledUsers
        {
            get { return enrolled_users_string; }
            set {
                try
                {
                    // Same parsing and failure rules as FrequentUsers.
                    if (value == null || value == "")
                        enrolled_users_array = null;
                    else
                    {
                        string[] IDs = value.Split(',');
                        uint[] parsed = new uint[IDs.Length];
                        for (int i = 0; i < IDs.Length; i++)
                            parsed[i] = uint.Parse(IDs[i]);
                        enrolled_users_array = parsed;
                    }
                    enrolled_users_string = value;
                    SetEnrolledAndFrequentUsersArray();
                }
                catch (Exception) { }
            }
        }
        [XmlIgnore] public uint[] EnrolledUsersArray { get { return enrolled_users_array; } }
        [XmlIgnore] public uint[] FrequentAndEnrolledUsersArray { get { return frequent_and_enrolled_users_array; } }

        [XmlElement] public bool CacheUsers;

        [XmlElement] public string CleaningDateTime;

        [XmlElement]
        public TARecord.RecordTypes RecordsType;
        [XmlElement]
        public int RecordsHighLimit;


        /// <summary>
        /// Defaults to UNICODE when the element is absent from stored XML.
        /// </summary>
        [XmlElement] public EncodingTypes Encoding = EncodingTypes.UNICODE;
        [XmlElement] public int RecordsDeletePeriod;
        [XmlElement] public bool ZkUseSSR;

        [XmlElement] public bool UserSyncEnabled;
        [XmlElement] public bool SyncUsersNow;
        [XmlElement] public uint UserSyncFrequency;

        [XmlElement] public bool DeleteRetiredUsers;
        [XmlElement] public bool DeleteUnauthorizedUsers;
        [XmlElement] public TraceLevel TraceLevel;

        // Runtime only variables
        private int days_allowed_for_cleaning;
        private string time_window_allowed_for_cleaning;
        private int[] time_window_range;
        private string ip;
        private int port;
        private IPAddress ip_address = null;
        /// <summary>
        /// Built on first use in GetCleaningDaysString; index i matches DayOfWeek i.
        /// </summary>
        private static string[] DAYS_OF_THE_WEEK;

        private string frequent_users_string;
        private string enrolled_users_string;
        private uint[] frequent_users_array;
        private uint[] enrolled_users_array;              // Tobe enrolled only
        private uint[] frequent_and_enrolled_users_array; // Tobe enrolled AND Frequent Dev

        private string retired_users_string;
        private uint[] retired_users_array;


        public TADeviceSettings()
        {
            ID = 1; // For new devices, ID must be provided by each individual
            // Goes through the IP property, so IpAddress is parsed as well. Port stays 0 and Name
            // stays null.
            IP = "192.168.0.218"; // idem
            RecordsType = TARecord.RecordTypes.UserSelection;
        }

        /// <param name="type">Device type</param>
        /// <param name="id">Device ID (Not the Internal ID)</param>
        /// <param name="ip">IP Address</param>
        /// <param name="name">Name to be displayed on screen</param>
        public TADeviceSettings(TADevice.Types type, uint id, string ip, string name)
        {
            this.Type = type;
            this.ID = id;
            // Goes through the IP property, so IpAddress is parsed here too.
            this.IP = ip;
            this.Name = name;
            this.RecordsType = TARecord.RecordTypes.UserSelection;
        }

        public TADeviceSettings(string name)
            : this()
        {
            // Chains to the default constructor, so ID 1 and the default IP are set before Name.
            Name = name;
        }

        public TADeviceSettings(string ip, int port, uint id)
        {
            // Does not chain to the default constructor, so Type keeps its default of EP300 (value
            // 0) and Name stays null.
            this.IP = ip;
            this.Port = port;
            this.ID = id;
            this.RecordsType = TARecord.RecordTypes.UserSelection;
        }

        /// <summary>
        /// Decides if the device is allowed to be cleared based on the 
        /// values of days_allowed_for_cleaning and time_window_allowed_for_cleaning.
        /// Both of them must resolve to true
        /// </summary>
        /// <returns></returns>
        public bool CanBeClearedNow()
        {
            // Checks the day bit first, then inclusive minutes. On a Wednesday, DayOfWeek 3 gives
            // bit 8, which is in mask 62, and 14:05 gives 845, which lies within {840, 900}, so
            // the result is true. A window that was never set leaves the range null; the resulting
            // exception is caught and gives false.
            try
            {
                int day_of_week = 1 << (int)DateTime.Now.DayOfWeek;

                if ((days_allowed_for_cleaning & day_of_week) != 0)
                {
                    int hour_minute = DateTime.Now.Hour * 60 + DateTime.Now.Minute;

                    if (hour_minute >= time_window_range[0] && hour_minute <= time_window_range[1])
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private void SetEnrolledAndFrequentUsersArray()
        {
            // If only one list has entries, that same array is reused as is, keeping its order and
            // duplicates. If both have entries, the result is their sorted union without
            // duplicates: enrolled {7, 3} and frequent {3, 9} give {3, 7, 9}.
            try
            {
                // If I don't have any enrolled user
                if (enrolled_users_array == null || enrolled_users_array.Length <= 0)
                {
                    // And I don't have any frequent user
                    if (frequent_users_array == null || frequent_users_array.Length <= 0)
                        frequent_and_enrolled_users_array = null; // Then set to NULL
                    else
                        frequent_and_enrolled_users_array = frequent_users_array; // If not, set it to frequent
                }
                else // But if I do have enrolled users
                {
                    // if I don't have any frequent
                    if (frequent_users_array == null || frequent_users_array.Length <= 0)
                    {
                        frequent_and_enrolled_users_array = enrolled_users_array;
                    }
                    else
                    {
                        // The loop walks both arrays together up to the longer length and
                        // bounds-checks each one individually.
                        int max_length =
                            enrolled_users_array.Length > frequent_users_array.Length ?
                            enrolled_users_array.Length : frequent_users_array.Length;
                        // The SortedList's keys give ascending order, and ContainsKey keeps
                        // repeated IDs from making Add throw.
                        SortedList<uint, uint> enrolled_and_frequent = new SortedList<uint, uint>(enrolled_users_array.Length + frequent_users_array.Length);
                        // Copy both lists
                        int i;
                        for (i = 0; i < max_length; i++)
                        {
                            if (i < enrolled_users_array.Length && !enrolled_and_frequent.ContainsKey(enrolled_users_array[i]))
                                enrolled_and_frequent.Add(enrolled_users_array[i], enrolled_users_array[i]);
                            if (i < frequent_users_array.Length && !enrolled_and_frequent.ContainsKey(frequent_users_array[i]))
                                enrolled_and_frequent.Add(frequent_users_array[i], frequent_users_array[i]);
                        }

                        // Keys are read in ascending order, so the merged array comes out sorted.
                        frequent_and_enrolled_users_array = new uint[enrolled_and_frequent.Count];
                        IList<uint> IDs = enrolled_and_frequent.Keys;
                        for (i = 0; i < frequent_and_enrolled_users_array.Length; i++)
                            frequent_and_enrolled_users_array[i] = IDs[i];
                    }
                }
            }
            catch (Exception)
            {
                frequent_and_enrolled_users_array = null;
            }
        }

        private string GetCleaningDaysString()
        {
            // Zero or a negative mask gives the no-day text. Bits above 6 are ignored, so a mask
            // of only 128 gives an empty string.
            if (days_allowed_for_cleaning <= 0)
                return "(NINGUN DIA!)";

            if (DAYS_OF_THE_WEEK == null)
                DAYS_OF_THE_WEEK = new string[7] { "Dom", "Lun", "Mar", "Mie", "Jue", "Vie", "Sab" };

            System.Text.StringBuilder sb = new System.Text.StringBuilder(28);
            // Names follow Sunday-first order; mask 62 produces "Lun,Mar,Mie,Jue,Vie".
            for (int i = 0; i < 7; i++)
            {
                int day_power = 1 << i;
                // If every bit of day_power is to 1, then it evaluates to something other than 0
                if ((days_allowed_for_cleaning & day_power) != 0)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(DAYS_OF_THE_WEEK[i]);
                }
            }
            return sb.ToString();
        }

        public TADevice CreateDevice()
        {
            TADevice device = null;

            // Types without a case here, including every member with an explicit value from 200
            // up, throw NotImplementedException.
            switch (Type)
            {
                case TADevice.Types.EP300:
                    device = new ANVIZ.EP300();
                    break;
                case TADevice.Types.TC550:
                    device = new ANVIZ.TC550();
                    break;
                case TADevice.Types.C2:
                    device = new ANVIZ.C2();
                    break;
                case TADevice.Types.T5:
                    device = new ANVIZ.T5();
                    break;
                case TADevice.Types.T5PRO:
                    device = new ANVIZ.T5PRO();
                    break;
                case TADevice.Types.T50:
                    device = new ANVIZ.T50();
                    break;
                case TADevice.Types.VF30:
                    device = new ANVIZ.VF30();
                    break;
                case TADevice.Types.Facepass:
                    device = new ANVIZ.Facepass();
                    break;
                case TADevice.Types.ZK:
                    device = new ZKTECO.ZKFPDevice();
                    break;
                default:
                    throw new NotImplementedException(string.Format("Device type '{0}' has not been implemented yet", Type));
            }

            // Links the new device to this same settings object, so later changes here are visible
            // through device.Settings.
            device.Settings = this;

            return device;
        }

        public bool UserShouldBeEnrolled(uint user_id)
        {
            // Linear search of the merged list; returns false when neither list is set.
            if (frequent_and_enrolled_users_array != null && frequent_and_enrolled_users_array.Length > 0)
            {
                for (int i = 0; i < frequent_and_enrolled_users_array.Length; i++)
                    if (frequent_and_enrolled_users_array[i] == user_id)
                        return true;
            }
            return false;
        }

        public override string ToString()
        {
            // With scanning disabled, only name and type are shown. Otherwise the network, record,
            // cleaning and sync fields are added, and an unset time window prints as empty.
            if (ScanEnabled == false)
                return string.Format(
                    " - Nombre: '{0}'\r\n" +
                    " - Tipo: {1}\r\n" +
                    " - Scan Habilitado: NO", Name, Type);
            else
                return string.Format(
                    " - Nombre: '{0}'\r\n" +
                    " - Tipo: {1}\r\n" +
                    " - Scan Habilitado: SI\r\n" +
                    " - IP: {2}\r\n" +
                    " - Encoding: {3}\r\n" +
                    " - Limite Maximo de Registros: {4}\r\n" +
                    " - Dias de borrado: {5}\r\n" +
                    " - Ventana de tiempo para limpiar: {6}\r\n" +
                    " - Sincronizar Usuarios: {7}", Name, Type, IP, Encoding, RecordsHighLimit, GetCleaningDaysString(), TimeWindowAllowedForCleaning, SyncUsersNow);
        }
    }
}
