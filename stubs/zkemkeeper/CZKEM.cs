// STAND-IN for the ZKTeco SDK (zkemkeeper, a Windows COM library that can't be had here).
// Only the members ZKFPDevice calls, under the SDK's names. Terminals live in memory, one per
// address and port; AddTerminal (stand-in only) creates one that a test or a run fills with
// users and log entries.
using System;
using System.Collections.Generic;

namespace zkemkeeper
{
    public class CZKEM
    {
        public class User
        {
            public string Name = "";
            public string Password = "";
            public int Privilege;
            public bool Enabled = true;
        }

        public class LogEntry
        {
            public string EnrollNumber;
            public int VerifyMode;
            public int InOutMode;
            public DateTime Time;
            public int WorkCode;
        }

        /// <summary>
        /// A terminal's memory: users, attendance log with the mark of the first new record,
        /// clock (as an offset from this machine's) and serial number.
        /// </summary>
        public class Terminal
        {
            public string SerialNumber;
            public SortedList<string, User> Users = new SortedList<string, User>();
            public List<LogEntry> Log = new List<LogEntry>();
            public int NewRecordsMark;
            public TimeSpan ClockOffset;

            public void AddUser(string enroll_number, string name, bool enabled)
            {
                Users[enroll_number] = new User { Name = name, Enabled = enabled };
            }

            public void AddLogEntry(string enroll_number, int verify_mode, int in_out_mode, DateTime time)
            {
                Log.Add(new LogEntry { EnrollNumber = enroll_number, VerifyMode = verify_mode, InOutMode = in_out_mode, Time = time });
            }
        }

        private static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();

        public static Terminal AddTerminal(string ip, int port, string serial_number)
        {
            Terminal terminal = new Terminal { SerialNumber = serial_number };
            lock (terminals)
                terminals[ip + ":" + port] = terminal;
            return terminal;
        }

        private Terminal terminal;
        private int last_error;
        private Queue<LogEntry> log_buffer = new Queue<LogEntry>();
        private Queue<KeyValuePair<string, User>> user_buffer = new Queue<KeyValuePair<string, User>>();

        private bool Fail(int error)
        {
            last_error = error;
            return false;
        }

        private bool Ready()
        {
            return terminal != null || Fail(-1);
        }

        public bool Connect_Net(string IPAdd, int Portl)
        {
            lock (terminals)
                terminals.TryGetValue(IPAdd + ":" + Portl, out terminal);
            return Ready();
        }

        public void Disconnect()
        {
            terminal = null;
        }

        public void GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = last_error;
        }

        public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber)
        {
            dwSerialNumber = Ready() ? terminal.SerialNumber : null;
            return terminal != null;
        }

        public bool SetDeviceTime2(int dwMachineNumber, int dwYear, int dwMonth, int dwDay, int dwHour, int dwMinute, int dwSecond)
        {
            if (!Ready())
                return false;
            terminal.ClockOffset = new DateTime(dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) - DateTime.Now;
            return true;
        }

        public bool GetDeviceTime(int dwMachineNumber, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            if (!Ready())
                return false;
            DateTime now = DateTime.Now + terminal.ClockOffset;
            dwYear = now.Year; dwMonth = now.Month; dwDay = now.Day;
            dwHour = now.Hour; dwMinute = now.Minute; dwSecond = now.Second;
            return true;
        }

        /// <summary>
        /// dwStatus 2 is the user count and 6 the attendance record count.
        /// </summary>
        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
            if (!Ready())
                return false;
            if (dwStatus == 2)
                dwValue = terminal.Users.Count;
            else if (dwStatus == 6)
                dwValue = terminal.Log.Count;
            else
                return Fail(-4);
            return true;
        }

        private bool ReadLog(int from)
        {
            if (!Ready())
                return false;
            log_buffer = new Queue<LogEntry>(terminal.Log.GetRange(from, terminal.Log.Count - from));
            terminal.NewRecordsMark = terminal.Log.Count;
            return log_buffer.Count > 0 || Fail(0);
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            return ReadLog(0);
        }

        public bool ReadNewGLogData(int dwMachineNumber)
        {
            return Ready() && ReadLog(terminal.NewRecordsMark);
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode,
            out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            LogEntry e = log_buffer.Count > 0 ? log_buffer.Dequeue() : new LogEntry { EnrollNumber = "" };
            dwEnrollNumber = e.EnrollNumber;
            dwVerifyMode = e.VerifyMode;
            dwInOutMode = e.InOutMode;
            dwYear = e.Time.Year; dwMonth = e.Time.Month; dwDay = e.Time.Day;
            dwHour = e.Time.Hour; dwMinute = e.Time.Minute; dwSecond = e.Time.Second;
            dwWorkCode = e.WorkCode;
            return e.EnrollNumber != "" || Fail(0);
        }

        public bool ClearGLog(int dwMachineNumber)
        {
            if (!Ready())
                return false;
            terminal.Log.Clear();
            terminal.NewRecordsMark = 0;
            return true;
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            if (!Ready())
                return false;
            user_buffer = new Queue<KeyValuePair<string, User>>(terminal.Users);
            return true;
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            KeyValuePair<string, User> u = user_buffer.Count > 0 ? user_buffer.Dequeue() : new KeyValuePair<string, User>("", new User());
            dwEnrollNumber = u.Key;
            Name = u.Value.Name;
            Password = u.Value.Password;
            Privilege = u.Value.Privilege;
            Enabled = u.Value.Enabled;
            return u.Key != "" || Fail(0);
        }

        private User FindUser(string dwEnrollNumber)
        {
            User user = null;
            if (Ready() && !terminal.Users.TryGetValue(dwEnrollNumber, out user))
                Fail(0);
            return user;
        }

        public bool SSR_GetUserInfo(int dwMachineNumber, string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            User user = FindUser(dwEnrollNumber) ?? new User { Enabled = false };
            Name = user.Name;
            Password = user.Password;
            Privilege = user.Privilege;
            Enabled = user.Enabled;
            return terminal != null && terminal.Users.ContainsKey(dwEnrollNumber);
        }

        public bool SSR_EnableUser(int dwMachineNumber, string dwEnrollNumber, bool bFlag)
        {
            User user = FindUser(dwEnrollNumber);
            if (user != null)
                user.Enabled = bFlag;
            return user != null;
        }

        /// <summary>
        /// dwBackupNumber 12 deletes the user with all its data, the only use ZKFPDevice makes.
        /// </summary>
        public bool SSR_DeleteEnrollData(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
            return FindUser(dwEnrollNumber) != null && terminal.Users.Remove(dwEnrollNumber);
        }
    }
}
