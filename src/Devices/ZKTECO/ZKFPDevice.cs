/*
 * Drives a ZKTeco terminal through one CZKEM COM object per instance. Connect must come first: it
 * opens the network session and reads the record and user counts that the properties then report.
 * Every SDK call that returns a success flag passes through Check, which counts it and turns false
 * into an exception carrying the SDK error code. Reads of records and users refresh those cached
 * counts and stamp the inherited last_scan, last_integrity_scan or last_user_backup times.
 * Enrolling, updating users and fingerprint transfers throw NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace RG.BioAcceso.Devices.ZKTECO
{
    /// <summary>
    /// ZKTeco terminal driven through the ZKTeco SDK's zkemkeeper.CZKEM object. settings.IP and
    /// settings.Port (4370 when 0) address the terminal and settings.ID is its machine number.
    /// </summary>
    public class ZKFPDevice : TADevice
    {
        /// <summary>
        /// Used whenever settings.Port is 0 or negative.
        /// </summary>
        protected const int DEFAULT_TCP_PORT = 4370;
        protected const int STATUS_USERS_COUNT = 2;
        protected const int STATUS_RECORDS_COUNT = 6;
        protected const int DELETE_ALL_USER_DATA = 12;

        protected zkemkeeper.CZKEM zkem;
        protected bool connected;
        protected uint record_count;
        protected int users_count = -1;

        public override bool Connected
        {
            get { return connected; }
        }

        public override uint RecordsCount
        {
            get { return record_count; }
        }

        /// <summary>
        /// The count the terminal reported at the last Connect; -1 before the first one.
        /// </summary>
        public override int EnrolledUsersCount
        {
            get { return users_count; }
        }

        protected int MachineNumber
        {
            get { return (int)settings.ID; }
        }

        public ZKFPDevice()
        {
            // Fills status and settings only if a base constructor has left them null; the default
            // settings carry the name "ZK".
            if (this.status == null)
                this.status = new TADeviceStatus();
            if (this.settings == null)
                this.settings = new TADeviceSettings("ZK");
            zkem = new zkemkeeper.CZKEM();
        }

        /// <summary>
        /// Throws with the SDK's error code when a call fails.
        /// </summary>
        protected void Check(bool success, string operation)
        {
            // Counted before the test, so total_transactions includes failed calls while
            // successful_transactions grows only on success.
            total_transactions++;
            if (!success)
            {
                int error = 0;
                // Must run before any other SDK call so the code read belongs to the call that
                // just failed.
                zkem.GetLastError(ref error);
                throw new Exception(String.Format("El equipo \"{0}\" ({1}) fallo al intentar {2}. Codigo de error: {3}", settings.Name, settings.IP, operation, error));
            }
            successful_transactions++;
        }

        public override void Connect()
        {
            // Calling Connect again closes the old session before opening a new one.
            if (connected)
                Disconnect();

            int port = settings.Port > 0 ? settings.Port : DEFAULT_TCP_PORT;
            Check(zkem.Connect_Net(settings.IP, port), "conectarse por el puerto " + port);
            // Set as soon as the session opens, so if a status read below throws, connected stays
            // true and Disconnect can still close the session.
            connected = true;

            int value = 0;
            // value is passed by ref and overwritten by each status read, so reusing it for the
            // user count is safe.
            Check(zkem.GetDeviceStatus(MachineNumber, STATUS_RECORDS_COUNT, ref value), "leer la cantidad de registros");
            record_count = (uint)value;
            Check(zkem.GetDeviceStatus(MachineNumber, STATUS_USERS_COUNT, ref value), "leer la cantidad de usuarios");
            users_count = value;
        }

        public override void Disconnect()
        {
            zkem.Disconnect();
            connected = false;
        }

        public override void Dispose()
        {
            Disconnect();
        }

        public override DateTime GetCurrentTimeAndDate()
        {
            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
            Check(zkem.GetDeviceTime(MachineNumber, ref year, ref month, ref day, ref hour, ref minute, ref second), "leer la hora");
            // A field the terminal returns out of range, such as month 0, makes this DateTime
            // constructor throw ArgumentOutOfRangeException.
            return new DateTime(year, month, day, hour, minute, second);
        }

        public override void SyncTimeAndDate(DateTime device_local_time)
        {
            DateTime t = device_local_time;
            // The fields of the given value are sent unchanged, with no time zone conversion, so
            // the caller must already pass the terminal's local time; lastTimeSync is stamped only
            // after Check passes.
            Check(zkem.SetDeviceTime2(MachineNumber, t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second), "sincronizar la hora");
            lastTimeSync = device_local_time;
        }

        /// <summary>
        /// The SDK answers false to a read with no records, which is not an error.
        /// </summary>
        protected TARecord[] ReadRecords(bool new_records)
        {
            List<TARecord> records = new List<TARecord>();
            // The read call loads the log; the loop then takes one entry per SSR_GetGeneralLogData
            // call until it returns false.
            bool has_data = new_records ? zkem.ReadNewGLogData(MachineNumber) : zkem.ReadGeneralLogData(MachineNumber);

            string enroll_number;
            // work_code needs a starting value because it is passed by ref, unlike the out
            // parameters.
            int verify_mode, in_out_mode, year, month, day, hour, minute, second, work_code = 0;
            while (has_data && zkem.SSR_GetGeneralLogData(MachineNumber, out enroll_number, out verify_mode, out in_out_mode,
                out year, out month, out day, out hour, out minute, out second, ref work_code))
            {
                // The enroll number is parsed as an unsigned number (for example "00123" gives
                // 123); a non-numeric one throws FormatException and discards every record
                // collected so far.
                records.Add(new TARecord(settings.ID, uint.Parse(enroll_number), new DateTime(year, month, day, hour, minute, second),
                    (TARecord.AuthenticationTypes)verify_mode, in_out_mode));
            }

            int value = 0;
            // Refreshes the cached record count after each read; if this status read fails, Check
            // throws and the records already read are not returned.
            Check(zkem.GetDeviceStatus(MachineNumber, STATUS_RECORDS_COUNT, ref value), "leer la cantidad de registros");
            record_count = (uint)value;
            last_scan = DateTime.Now;
            return records.ToArray();
        }

        public override TARecord[] GetAllRecords()
        {
            TARecord[] records = ReadRecords(false);
            // Only a full read counts as an integrity scan; GetNewRecords stamps last_scan alone.
            last_integrity_scan = DateTime.Now;
            return records;
        }

        public override TARecord[] GetNewRecords()
        {
            return ReadRecords(true);
        }

        public override User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too)
        {
            UserCollection users = new UserCollection();
            // Unlike the log reads, a false from ReadAllUserID is treated as an error here, so a
            // terminal with no users may throw rather than return an empty array.
            Check(zkem.ReadAllUserID(MachineNumber), "leer los usuarios");

            string enroll_number, name, password;
            int privilege;
            bool enabled;
            // Only the enroll number and name are kept from each entry.
            while (zkem.SSR_GetAllUserInfo(MachineNumber, out enroll_number, out name, out password, out privilege, out enabled))
            {
                User user = new User(uint.Parse(enroll_number));
                user.ShortName = name;
                users.Add(user.ID, user);
            }

            // Replaces the cached user collection, and the user count becomes the number actually
            // read rather than the status value taken at Connect.
            enrolled_users = users;
            users_count = users.Count;
            last_user_backup = DateTime.Now;
            // Returns a new array, so callers never hold the cached collection itself.
            return new List<User>(users.Values).ToArray();
        }

        public override string GetSerialNumber()
        {
            string serial_number;
            Check(zkem.GetSerialNumber(MachineNumber, out serial_number), "leer el numero de serie");
            return serial_number;
        }

        public override void DeleteRecords()
        {
            Check(zkem.ClearGLog(MachineNumber), "borrar los registros");
            record_count = 0;
            last_record_cleaning = DateTime.Now;
        }

        public override void DeleteUser(uint userid)
        {
            // The cached user is removed only after the terminal confirms the deletion, since
            // Check throws first on failure.
            Check(zkem.SSR_DeleteEnrollData(MachineNumber, userid.ToString(), DELETE_ALL_USER_DATA), "borrar el usuario " + userid);
            if (enrolled_users != null)
                enrolled_users.Remove(userid);
        }

        /// <summary>
        /// Access is the user's enabled flag on the terminal.
        /// </summary>
        public override bool AccessIsAllowedToUser(uint user_id)
        {
            string name, password;
            int privilege;
            bool enabled;
            Check(zkem.SSR_GetUserInfo(MachineNumber, user_id.ToString(), out name, out password, out privilege, out enabled), "leer el usuario " + user_id);
            return enabled;
        }

        public override void AllowAccessToUser(uint user_id)
        {
            Check(zkem.SSR_EnableUser(MachineNumber, user_id.ToString(), true), "habilitar el usuario " + user_id);
        }

        public override void DenyAccessToUser(uint user_id)
        {
            Check(zkem.SSR_EnableUser(MachineNumber, user_id.ToString(), false), "deshabilitar el usuario " + user_id);
        }

        public override void DownloadAndCacheFingerprints(uint user_id)
        {
            // Always throws NotSupportedException, whatever the user id.
            throw new NotSupportedException();
        }

        public override void Enroll(User new_user)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUserData(User user_master_data)
        {
            throw new NotSupportedException();
        }

        public override void WriteFingerprint(uint userid, Fingerprint fingerprint, uint slot)
        {
            throw new NotSupportedException();
        }
    }
}
