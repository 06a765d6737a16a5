// STAND-IN for a ZKTeco terminal (the device is not here). It listens on <address>:4370 and
// answers the SDK stand-in (stubs/zkemkeeper/CZKEM.cs): a request is one line, a command and
// tab-separated arguments; the answer is "OK" with tab-separated fields (for a list, its count and
// then a line per item) or "ERR" with an error code. Its state lives in memory and starts from a
// seed file (stubs/zk-sample.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace BioAcceso.Stubs
{
    [XmlRoot("ZKTerminal")]
    public class ZKTerminal : StandInServer
    {
        public const int TCP_PORT = 4370;
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public class User
        {
            [XmlAttribute] public string ID;
            [XmlAttribute] public string Name = "";
            [XmlAttribute] public string Password = "";
            [XmlAttribute] public int Privilege;
            [XmlAttribute] public bool Enabled = true;
        }

        public class Record
        {
            [XmlAttribute] public string User;
            [XmlAttribute] public int VerifyMode;
            [XmlAttribute] public int InOutMode;
            [XmlAttribute] public DateTime Time;
            [XmlAttribute] public int WorkCode;
        }

        [XmlAttribute] public string SerialNumber;
        [XmlElement("User")] public List<User> Users = new List<User>();
        [XmlElement("Record")] public List<Record> Records = new List<Record>();
        /// <summary>
        /// The number of records read so far: those after it are the new ones.
        /// </summary>
        [XmlAttribute] public int NewRecordsMark;
        [XmlIgnore] public TimeSpan ClockOffset;

        public static ZKTerminal Load(string seed_path)
        {
            return LoadSeed<ZKTerminal>(seed_path);
        }

        public User FindUser(string id)
        {
            return Users.Find(u => u.ID == id);
        }

        protected override int Port { get { return TCP_PORT; } }

        protected override void Serve(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            for (string request; (request = reader.ReadLine()) != null; )
            {
                string answer;
                lock (this)
                    answer = Handle(request.Split('\t'));
                Output.WriteLine("ZK {0} -> {1}", request.Replace('\t', ' '), answer.Split('\n')[0].Replace('\t', ' '));
                writer.WriteLine(answer);
            }
        }

        private static string List(IEnumerable<string> lines)
        {
            return string.Join("\n", new[] { "OK\t" + lines.Count() }.Concat(lines));
        }

        private static string Fields(User user)
        {
            return string.Join("\t", user.ID, user.Name, user.Password, user.Privilege, user.Enabled);
        }

        /// <summary>
        /// The answer to one request. Error 0 is "no such user", -4 a request it doesn't know.
        /// </summary>
        private string Handle(string[] request)
        {
            User user = request.Length > 1 ? FindUser(request[1]) : null;
            switch (request[0])
            {
                case "SERIAL":
                    return "OK\t" + SerialNumber;
                case "TIME":
                    return "OK\t" + (DateTime.Now + ClockOffset).ToString(TIME_FORMAT);
                case "SETTIME":
                    ClockOffset = DateTime.ParseExact(request[1], TIME_FORMAT, CultureInfo.InvariantCulture) - DateTime.Now;
                    return "OK";
                case "STATUS": // 2: user count, 6: attendance record count
                    return request[1] == "2" ? "OK\t" + Users.Count : request[1] == "6" ? "OK\t" + Records.Count : "ERR\t-4";
                case "LOG": // all the records or the new ones; either read marks them all as read
                    {
                        int from = request[1] == "new" ? NewRecordsMark : 0;
                        NewRecordsMark = Records.Count;
                        return List(Records.Skip(from).Select(r => string.Join("\t", r.User, r.VerifyMode, r.InOutMode, r.Time.ToString(TIME_FORMAT), r.WorkCode)));
                    }
                case "CLEARLOG":
                    Records.Clear();
                    NewRecordsMark = 0;
                    return "OK";
                case "USERS":
                    return List(Users.Select(Fields));
                case "USER":
                    return user != null ? "OK\t" + Fields(user) : "ERR\t0";
                case "ENABLE":
                    if (user == null)
                        return "ERR\t0";
                    user.Enabled = bool.Parse(request[2]);
                    return "OK";
                case "DELETE":
                    return Users.Remove(user) ? "OK" : "ERR\t0";
                default:
                    return "ERR\t-4";
            }
        }
    }
}
