/*
 * Talks to Suprema attendance terminals over TCP through the BSSDK interop calls, reading their
 * logs and turning successful identification events into TARecord entries. The device type chooses
 * both the TCP port, 1470 or 1471, and which log record layout and batch size FetchRecords uses.
 * Connect must come first: it initialises the SDK once per process, opens the socket and keeps the
 * handle in m_Handle, which each SDK call passes and Disconnect resets to -1. GetAllRecords and
 * GetNewRecords are both time-windowed reads through FetchRecords, which also refreshes the log
 * count behind RecordsCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RG.BioAcceso.Logging;

namespace RG.BioAcceso.Devices.Suprema {
    //
    // This device class supports all Suprema biometric time attendance
    // devices that are controlled via TCP. RS-232 or USB drivers are currently
    // not available.
    //
    public class SupremaDevice : TADevice {

        // Currently supported Suprema device types
        public enum DeviceTypes {
            /// <summary>
            /// These numbers are compared as plain ints with device_type, so they decide the port
            /// GuessTcpUdpPort picks and the branch FetchRecords takes; a number outside this list
            /// matches no branch and reads no logs.
            /// </summary>
            BioStation = 0,
            BioEntryPlus = 1,
            BioLite = 2,
            XPass = 3,
            DStation = 4,
            XStation = 5,
            BioStation2 = 6,
            XpassSlim = 7,
            FStation = 10,
            BioEntryW = 11,
            XpassSlim2 = 12,
        }

        public int DeviceType {
            get { return device_type; }
            // Setting the type recomputes the port, so the port chosen for the previous type is
            // replaced.
            set { device_type = value; tcp_port = GuessTcpUdpPort(); }
        }

        public override bool Connected {
            // The handle is -1 until Connect succeeds and again after Disconnect.
            get { return m_Handle >= 0; }
        }

        /// <summary>
        /// Filled by BS_GetLogCount at the start of each FetchRecords call, so RecordsCount reports
        /// 0 before the first fetch.
        /// </summary>
        private int m_NumOfLog;

        public override int EnrolledUsersCount {
            // Returns -1 whatever the device state.
            get { return -1; }
        }

        public override uint RecordsCount {
            get { return (uint)m_NumOfLog; }
        }

        protected int m_Handle = -1;

        private uint deviceID;
        private int device_type = (int) DeviceTypes.BioEntryPlus;
        private int tcp_port = 1471;
        /// <summary>
        /// Size in days of the window GetAllRecords asks for; it grows by
        /// full_backup_days_increment after a success and is halved after a failure.
        /// </summary>
        private int full_backup_days = 7;
        private int full_backup_days_increment = 7;
        /// <summary>
        /// Stays -1 until a full read fails; after that it caps how far the window may grow again.
        /// </summary>
        private int full_backup_days_fails = -1; // The last size of backups that could not be completed


        public SupremaDevice() { }

        public SupremaDevice(int bs_sdk_device_type) {
            device_type = bs_sdk_device_type;
            // Picks the port from the device type passed in, as setting DeviceType does; the
            // parameterless constructor keeps 1471.
            tcp_port = GuessTcpUdpPort();
        }

        public int GuessTcpUdpPort() {
            // Reads device_type through the property, so device_type must be assigned before this
            // is called. Example: FStation (10) gives 1470 and XpassSlim2 (12) gives 1471.
            if(DeviceType == (int) DeviceTypes.BioStation 
                || DeviceType == (int) DeviceTypes.DStation 
                || DeviceType == (int) DeviceTypes.XStation
                || DeviceType == (int) DeviceTypes.BioStation2
                || DeviceType == (int) DeviceTypes.FStation) {
                // new BioStar SDK support
                return 1470;
            } else {
                // old BS_SDK support
                return 1471;
            }            
        }

        /// <summary>
        /// Static, so the SDK is initialised once per process even when there are several device
        /// instances.
        /// </summary>
        private static bool bs_sdk_initialized = false;
        private void InitializeBioStarSDK() {
            int ret;
            ret = BSSDK.BS_InitSDK();
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Cannot initialize the Suprema BioStar SDK");
            }
            // This writes the internal UDP handle into m_Handle of the instance that triggered
            // initialisation; Connect then overwrites it with the socket handle.
            ret = BSSDK.BS_OpenInternalUDP(ref m_Handle);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Cannot open internal UDP socket");
            }
            bs_sdk_initialized = true;
        }

        override public void Connect() {
            // Settings supply the IP and the device ID, so nothing can be opened without them.
            if(settings == null) {
                throw new NullSettingsException();
            }

            if(!bs_sdk_initialized) {
                InitializeBioStarSDK();
            }

            // Uses the port derived from the device type; an SDK failure is raised together with
            // its error code.
            int ret = BSSDK.BS_OpenSocket(settings.IP, tcp_port, ref m_Handle);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Cannot connect to the device. Got error " + ret.ToString() + " from BS_SDK");
            }

            // Binds the handle to settings.ID, the same ID that is stamped on every TARecord built
            // in FetchRecords.
            BSSDK.BS_SetDeviceID(m_Handle, settings.ID, 1);
        }

        override public void Disconnect() {
            // Resetting m_Handle afterwards is what makes Connected false.
            BSSDK.BS_CloseSocket(m_Handle);
            m_Handle = -1;
        }

        override public void Dispose() {
            // Only a connected device is closed, so disposing twice, or disposing before Connect,
            // makes no SDK call.
            if (Connected)
                Disconnect();
        }

        override public DateTime GetCurrentTimeAndDate() {
            int ltime = 0;
            int ret = BSSDK.BS_GetTime(m_Handle, ref ltime);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Failed to get device time");
            }

            // Convert 32bit seconds value to a proper date/time
            DateTime dt = new DateTime(1970, 1, 1);
            // The seconds are added with no time-zone conversion, so the result is the device
            // clock's own reading with an unspecified kind; for example 86400 gives midnight one
            // day after the origin.
            return dt.AddSeconds(ltime);
        }

        override public void SyncTimeAndDate(DateTime device_local_time) {
            // Convert current time and date to a 32bit integer of seconds
            DateTime Origin = new DateTime(1970, 1, 1);
            TimeSpan tspan = device_local_time - Origin;
            // The cast drops fractional seconds; this is the inverse of the conversion in
            // GetCurrentTimeAndDate, so a time set here reads back the same to the second.
            int ltime = (int)tspan.TotalSeconds;

            int ret = BSSDK.BS_SetTime(m_Handle, ltime);
            if(ret != (int) BSSDK.ErrorCode.Success) {
                throw new Exception("Failed to set device time");
            }
        }

        override public TARecord[] GetAllRecords() {
            TARecord[] ret = null;
            try {
                ret = FetchRecords(DateTime.Now.Subtract(new TimeSpan(full_backup_days, 0, 0, 0)));
                // Example: a read at 7 days succeeds and the window grows to 14. If a read at 21
                // then fails, the failed size becomes 21 and the window drops to 10. A success at
                // 10 grows it to 17, because 17 < 21. A success at 17 leaves it at 17, because 24
                // is not below 21.
                if(full_backup_days_fails < 0 || full_backup_days + full_backup_days_increment < full_backup_days_fails) {
                    full_backup_days += full_backup_days_increment;
                }
            } catch (Exception x) {
                // The failed size is saved before halving, and integer division rounds down, so 21
                // becomes 10; the exception is rethrown, so the caller still sees the failure.
                full_backup_days_fails = full_backup_days;
                full_backup_days = full_backup_days / 2;
                throw x;
            }
            return ret;
        }

        override public TARecord[] GetNewRecords() {
            // Always the last 24 hours, independent of the adaptive window that GetAllRecords
            // uses.
            return FetchRecords(DateTime.Now.Subtract(new TimeSpan(24, 0, 0)));
        }

        public TARecord[] FetchRecords(DateTime? start_time) {
            int ret;
            int startTime = 0;

            // Refreshes m_NumOfLog first, because it sizes the buffers below and bounds how many
            // batches are read.
            ret = BSSDK.BS_GetLogCount(m_Handle, ref m_NumOfLog);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Failed to get device logs since '" +
                    (start_time.HasValue ? start_time.Value.ToString("yyyy-MM-dd") : "1970-01-01") 
                    + "'. Got error code " + ret + " from BS_SDK.dll"
                    );
            }

            // A null start_time leaves startTime at 0, the origin, so the read starts from the
            // oldest log.
            if (start_time.HasValue) {
                DateTime origin = new DateTime(1970, 1, 1);
                startTime = (int)(start_time.Value - origin).TotalSeconds;
            }

            List<TARecord> record_list = new List<TARecord>();
            
            // The first group uses BSLogRecord with BS_ReadLog and BS_ReadNextLog, and the second
            // group uses BSLogRecordEx with the Ex calls. Any other device_type matches no case
            // and yields an empty array.
            switch (device_type) {
                case (int)DeviceTypes.BioStation:
                case (int)DeviceTypes.BioEntryPlus:
                case (int)DeviceTypes.BioLite:
                case (int)DeviceTypes.XPass:
                case (int)DeviceTypes.XpassSlim:
                case (int)DeviceTypes.BioEntryW:
                case (int)DeviceTypes.XpassSlim2:
                    {
                        int totalCount = 0, returnedCount = 0;
                        int maxNumOfLog = 0;
                        // Batch size per read call: 32768 for BioStation and 8192 for the rest of
                        // this group; a batch that comes back full means more may follow.
                        if (device_type == (int)DeviceTypes.BioStation) {
                            maxNumOfLog = 32768;
                        } else {
                            maxNumOfLog = 8192;
                        }
                        // Room for every log counted on the device and one more batch: a read
                        // starts only while at most m_NumOfLog records are in the buffer.
                        IntPtr record_mem = System.Runtime.InteropServices.Marshal.AllocHGlobal((m_NumOfLog + maxNumOfLog) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));
                        // Reading stops on a short batch, so 8192 records followed by 500 ends
                        // after two calls; it also stops once more records have been read than the
                        // device reported.
                        do {
                            ret = 0;
                            // Each batch is written straight after the previous one, at totalCount
                            // times the record size, so the buffer ends up holding every record
                            // read, back to back.
                            IntPtr record = new IntPtr(record_mem.ToInt32() + totalCount * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));
                            if (totalCount == 0) {
                                // Only the first call passes startTime; later calls use
                                // BS_ReadNextLog with zero arguments to fetch the following batch.
                                ret = BSSDK.BS_ReadLog(m_Handle, startTime, 0, ref returnedCount, record);
                            } else {
                                ret = BSSDK.BS_ReadNextLog(m_Handle, 0, 0, ref returnedCount, record);
                            }
                            if (ret != (int)BSSDK.ErrorCode.Success) {
                                // The unmanaged buffer is freed before throwing, because nothing
                                // else releases it.
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(record_mem);
                                throw new Exception("Cannot read log records. Got error code " + ret + " from BS_SDK.dll");
                            }
                            totalCount += returnedCount;
                        } while (returnedCount == maxNumOfLog && totalCount <= m_NumOfLog);
                        for (int i = 0; i < totalCount; i++) {
                            BSSDK.BSLogRecord r = (BSSDK.BSLogRecord)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(record_mem.ToInt32() + i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecord))), typeof(BSSDK.BSLogRecord));
                            // Only these four success event codes become TARecords; all other
                            // events are dropped. SuccessFace maps to Face authentication, the
                            // other three map to FingerPrint, and tnaEvent is passed through as an
                            // int.
                            if(r.eventType == (int)BSSDK.EventCode.SuccessIdPin || r.eventType == (int)BSSDK.EventCode.SuccessVerify || r.eventType == (int)BSSDK.EventCode.SuccessIdentify || r.eventType == (int)BSSDK.EventCode.SuccessFace) {
                                DateTime dt = new DateTime(1970, 1, 1).AddSeconds(r.eventTime);
                                record_list.Add(new TARecord(settings.ID, r.userID, dt, ((r.eventType == (int)BSSDK.EventCode.SuccessFace) ? TARecord.AuthenticationTypes.Face : TARecord.AuthenticationTypes.FingerPrint), (int)r.tnaEvent));
                            }
                        }
                        // Freed only after the loop, because PtrToStructure copies each record out
                        // of this buffer as it goes.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(record_mem);
                    }
                    break;
                case (int)DeviceTypes.DStation:
                case (int)DeviceTypes.XStation:
                case (int)DeviceTypes.BioStation2:
                case (int)DeviceTypes.FStation:
                    {
                        int totalCount = 0, returnedCount = 0;
                        int maxNumOfLog = 0;
                        // One batch size serves all four newer types.
                        maxNumOfLog = 21845;
                        IntPtr record_mem = System.Runtime.InteropServices.Marshal.AllocHGlobal((m_NumOfLog + maxNumOfLog) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecordEx)));
                        do {
                            ret = 0;
                            IntPtr record = new IntPtr(record_mem.ToInt32() + totalCount * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecordEx)));
                            if (totalCount == 0) {
                                ret = BSSDK.BS_ReadLogEx(m_Handle, startTime, 0, ref returnedCount, record);
                            } else {
                                ret = BSSDK.BS_ReadNextLogEx(m_Handle, 0, 0, ref returnedCount, record);
                            }
                            if (ret != (int)BSSDK.ErrorCode.Success) {
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(record_mem);
                                throw new Exception("Cannot read log records");
                            }
                            totalCount += returnedCount;
                        } while (returnedCount == maxNumOfLog && totalCount <= m_NumOfLog);
                        for (int i = 0; i < totalCount; i++) {
                            BSSDK.BSLogRecordEx r = (BSSDK.BSLogRecordEx)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(record_mem.ToInt32() + i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecordEx))), typeof(BSSDK.BSLogRecordEx));
                            // Applies the same filter and conversion as the first group, on the Ex
                            // record layout.
                            if (r.eventType == (int)BSSDK.EventCode.SuccessIdPin || r.eventType == (int)BSSDK.EventCode.SuccessVerify || r.eventType == (int)BSSDK.EventCode.SuccessIdentify || r.eventType == (int)BSSDK.EventCode.SuccessFace) {
                                DateTime dt = new DateTime(1970, 1, 1).AddSeconds(r.eventTime);
                                record_list.Add(new TARecord(settings.ID, r.userID, dt, ((r.eventType == (int)BSSDK.EventCode.SuccessFace) ? TARecord.AuthenticationTypes.Face : TARecord.AuthenticationTypes.FingerPrint), (int)r.tnaEvent));
                            }
                        }
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(record_mem);
                    }
                    break;
            }
            return record_list.ToArray();
        }

        override public bool AccessIsAllowedToUser(UInt32 user_id) {
            throw new NotImplementedException();
        }

        override public void AllowAccessToUser(UInt32 user_id) {
            throw new NotImplementedException();
        }

        override public void DeleteRecords() {
            int records_deleted = 0;
            // Clears all logs on the device in one call; a failure is raised with the SDK error
            // code.
            int ret = BSSDK.BS_DeleteAllLog(m_Handle, 0, ref records_deleted);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Failed to delete the device logs. Error: " + ret);
            }
        }

        override public void DeleteUser(UInt32 userid) {
            // Removes a single user by ID; an SDK error is raised with its code.
            int ret = BSSDK.BS_DeleteUser(m_Handle, userid);
            if (ret != (int)BSSDK.ErrorCode.Success) {
                throw new Exception("Failed to delete user from device. Error: " + ret);
            }
        }

        override public void DenyAccessToUser(UInt32 user_id) {
            throw new NotImplementedException();
        }

        override public void DownloadAndCacheFingerprints(UInt32 user_id) {
            throw new NotImplementedException();
        }

        override public void Enroll(User new_user) {
            throw new NotImplementedException();
        }

        override public User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too) {
            throw new NotImplementedException();
        }

        override public string GetSerialNumber() {
            throw new NotImplementedException();
        }

        override public void UpdateUserData(User user_master_data) {
            throw new NotImplementedException();
        }

        override public void WriteFingerprint(UInt32 userid, Fingerprint fingerprint, UInt32 slot) {
            throw new NotImplementedException();
        }
    }
}
