// STAND-IN for the ZKTeco SDK (zkemkeeper, a Windows COM library that can't be had here).
// Only the members ZKFPDevice calls, under the SDK's names. It is the client of the stand-in
// terminal (stubs/Terminals/ZKTerminal.cs) over TCP: each SDK call that reaches the terminal is one
// request line, a command and tab-separated arguments, and one answer, "OK" with tab-separated
// fields (for a list, its count and then a line per item) or "ERR" with the code for
// GetLastError. The log entries and users a read brings are handed out one by one from memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;

namespace zkemkeeper
{
    public class CZKEM
    {
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private int last_error;
        private Queue<string[]> log_buffer = new Queue<string[]>();
        private Queue<string[]> user_buffer = new Queue<string[]>();

        private bool Fail(int error)
        {
            last_error = error;
            return false;
        }

        /// <summary>
        /// Sends one request and reads its answer: the answer's fields, or null when it failed.
        /// </summary>
        private string[] Request(params object[] request)
        {
            if (client == null)
            {
                Fail(-1);
                return null;
            }
            writer.WriteLine(string.Join("\t", request));
            string[] answer = reader.ReadLine().Split('\t');
            if (answer[0] == "OK")
                return answer;
            Fail(int.Parse(answer[1]));
            return null;
        }

        private Queue<string[]> RequestList(params object[] request)
        {
            string[] answer = Request(request);
            if (answer == null)
                return null;
            Queue<string[]> list = new Queue<string[]>();
            for (int count = int.Parse(answer[1]); count > 0; count--)
                list.Enqueue(reader.ReadLine().Split('\t'));
            return list;
        }

        public bool Connect_Net(string IPAdd, int Portl)
        {
            Disconnect();
            try
            {
                client = new TcpClient(IPAdd, Portl);
            }
            catch (SocketException)
            {
                return Fail(-1);
            }
            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            return true;
        }

        public void Disconnect()
        {
            if (client != null)
                client.Close();
            client = null;
        }

        public void GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = last_error;
        }

        public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber)
        {
            string[] answer = Request("SERIAL");
            dwSerialNumber = answer != null ? answer[1] : null;
            return answer != null;
        }

        public bool SetDeviceTime2(int dwMachineNumber, int dwYear, int dwMonth, int dwDay, int dwHour, int dwMinute, int dwSecond)
        {
            return Request("SETTIME", new DateTime(dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond).ToString(TIME_FORMAT)) != null;
        }

        public bool GetDeviceTime(int dwMachineNumber, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            string[] answer = Request("TIME");
            if (answer == null)
                return false;
            DateTime now = DateTime.ParseExact(answer[1], TIME_FORMAT, CultureInfo.InvariantCulture);
            dwYear = now.Year; dwMonth = now.Month; dwDay = now.Day;
            dwHour = now.Hour; dwMinute = now.Minute; dwSecond = now.Second;
            return true;
        }

        /// <summary>
        /// dwStatus 2 is the user count and 6 the attendance record count.
        /// </summary>
        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
            string[] answer = Request("STATUS", dwStatus);
            if (answer != null)
                dwValue = int.Parse(answer[1]);
            return answer != null;
        }

        /// <summary>
        /// A read with no entries answers false with error 0.
        /// </summary>
        private bool ReadLog(string which)
        {
            Queue<string[]> log = RequestList("LOG", which);
            if (log == null)
                return false;
            log_buffer = log;
            return log.Count > 0 || Fail(0);
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            return ReadLog("all");
        }

        public bool ReadNewGLogData(int dwMachineNumber)
        {
            return ReadLog("new");
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode,
            out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            string[] e = log_buffer.Count > 0 ? log_buffer.Dequeue() : new[] { "", "0", "0", DateTime.MinValue.ToString(TIME_FORMAT), "0" };
            DateTime time = DateTime.ParseExact(e[3], TIME_FORMAT, CultureInfo.InvariantCulture);
            dwEnrollNumber = e[0];
            dwVerifyMode = int.Parse(e[1]);
            dwInOutMode = int.Parse(e[2]);
            dwYear = time.Year; dwMonth = time.Month; dwDay = time.Day;
            dwHour = time.Hour; dwMinute = time.Minute; dwSecond = time.Second;
            dwWorkCode = int.Parse(e[4]);
            return e[0] != "" || Fail(0);
        }

        public bool ClearGLog(int dwMachineNumber)
        {
            return Request("CLEARLOG") != null;
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            Queue<string[]> users = RequestList("USERS");
            if (users == null)
                return false;
            user_buffer = users;
            return true;
        }

        /// <summary>
        /// A user's fields are its enroll number, name, password, privilege and enabled flag.
        /// </summary>
        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            string[] u = user_buffer.Count > 0 ? user_buffer.Dequeue() : new[] { "", "", "", "0", "False" };
            dwEnrollNumber = u[0];
            Name = u[1];
            Password = u[2];
            Privilege = int.Parse(u[3]);
            Enabled = bool.Parse(u[4]);
            return u[0] != "" || Fail(0);
        }

        public bool SSR_GetUserInfo(int dwMachineNumber, string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            string[] u = Request("USER", dwEnrollNumber) ?? new[] { "", "", "", "", "0", "False" };
            Name = u[2];
            Password = u[3];
            Privilege = int.Parse(u[4]);
            Enabled = bool.Parse(u[5]);
            return u[0] == "OK";
        }

        public bool SSR_EnableUser(int dwMachineNumber, string dwEnrollNumber, bool bFlag)
        {
            return Request("ENABLE", dwEnrollNumber, bFlag) != null;
        }

        /// <summary>
        /// dwBackupNumber 12 deletes the user with all its data, the only use ZKFPDevice makes.
        /// </summary>
        public bool SSR_DeleteEnrollData(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
            return Request("DELETE", dwEnrollNumber, dwBackupNumber) != null;
        }
    }
}
