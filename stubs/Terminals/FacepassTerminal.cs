// STAND-IN for a Facepass face terminal (the device is not here). It listens on <address>:33302
// and answers what the Facepass driver sends, in the frame layout SendData writes: 0x88 0x88,
// sequence, command and data length (4 bytes), then the data. Its state lives in memory and starts
// from a seed file (stubs/facepass-sample.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace BioAcceso.Stubs
{
    /// <summary>
    /// Each connection keeps its own login challenge and its own queue of pending answers. Command
    /// 0x0000 returns the challenge, and 0x0001 checks a login; a failed login also clears an
    /// earlier success. Every other command is refused until a login passes. List commands answer
    /// with a count and fill the queue, and each 0x0200 then takes the next block from it. A
    /// refusal is sent as response 0x0501 with no data and an acceptance as 0x0500, and state is
    /// only changed under a lock on the terminal.
    /// </summary>
    [XmlRoot("FacepassTerminal")]
    public class FacepassTerminal : StandInServer
    {
        public const int TCP_PORT = 33302;
        private const int ACK = 0x0500, NACK = 0x0501;
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public class User
        {
            [XmlAttribute] public uint ID;
            [XmlAttribute] public string Name = "";
            [XmlAttribute] public uint Card;
            [XmlAttribute] public byte Status;
            [XmlElement] public string FacialFeatures;  // base64
        }

        public class Record
        {
            [XmlAttribute] public uint User;
            [XmlAttribute] public DateTime Time;
            [XmlAttribute] public uint Score;
            [XmlAttribute] public byte Status;
        }

        [XmlAttribute] public string UserName = "admin";
        [XmlAttribute] public string Password = "12345";
        [XmlAttribute] public ulong SerialNumber;
        [XmlAttribute] public string NtpServer = "";
        [XmlElement("User")] public List<User> Users = new List<User>();
        [XmlElement("Record")] public List<Record> Records = new List<Record>();
        [XmlIgnore] public TimeSpan ClockOffset;

        public static FacepassTerminal Load(string seed_path)
        {
            return LoadSeed<FacepassTerminal>(seed_path);
        }

        public User FindUser(uint id)
        {
            return Users.Find(u => u.ID == id);
        }

        protected override int Port { get { return TCP_PORT; } }

        /// <summary>
        /// Per connection: the login challenge, whether the login passed, and the answers that
        /// GET_NEXT_RECORD hands out one by one.
        /// </summary>
        protected override void Serve(NetworkStream stream)
        {
            byte[] challenge = new byte[4];
            new Random().NextBytes(challenge);
            bool authenticated = false;
            Queue<byte[]> pending = new Queue<byte[]>();
            byte[] header = new byte[10];

            while (true)
            {
                ReadFully(stream, header, 0, 10);
                int command = (int)Get(header, 4, 2);
                byte[] data = new byte[Get(header, 6, 4)];
                ReadFully(stream, data, 0, data.Length);

                byte[] reply;
                lock (this)
                {
                    if (command == 0x0000)
                        reply = challenge;
                    else if (command == 0x0001)
                        reply = (authenticated = LoginIsValid(data, challenge)) ? LoginReply() : null;
                    else if (!authenticated)
                        reply = null;
                    else if (command == 0x0200)
                        reply = pending.Count > 0 ? pending.Dequeue() : null;
                    else
                        reply = Handle(command, data, pending);
                }
                Output.WriteLine("Facepass 0x{0:X4} ({1} bytes) -> {2}", command, data.Length, reply != null ? "ACK" : "NACK");

                int response = reply != null ? ACK : NACK;
                reply = reply ?? new byte[0];
                byte[] frame = new byte[10 + reply.Length];
                Array.Copy(header, frame, 4);
                Put(frame, 4, response, 2);
                Put(frame, 6, reply.Length, 4);
                Array.Copy(reply, 0, frame, 10, reply.Length);
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// The login is 32 bytes: the 16-byte user name, then MD5 of the password and the challenge
        /// in the order the client received it reversed.
        /// </summary>
        private bool LoginIsValid(byte[] data, byte[] challenge)
        {
            if (data.Length != 32 || Encoding.ASCII.GetString(data, 0, 16).TrimEnd('\0') != UserName)
                return false;
            byte[] secret = Encoding.ASCII.GetBytes(Password).Concat(challenge.Reverse()).ToArray();
            byte[] md5 = MD5.Create().ComputeHash(secret);
            return md5.SequenceEqual(data.Skip(16).Take(16));
        }

        private byte[] LoginReply()
        {
            byte[] reply = new byte[52];
            Encoding.ASCII.GetBytes(SerialNumber.ToString("D16"), 0, 16, reply, 36);
            return reply;
        }

        private static void PutText(byte[] buffer, int offset, string text, int length)
        {
            Encoding.ASCII.GetBytes(text.Length > length ? text.Substring(0, length) : text, 0, Math.Min(text.Length, length), buffer, offset);
        }

        private static string GetText(byte[] buffer, int offset, int length)
        {
            return Encoding.ASCII.GetString(buffer, offset, length).Split('\0')[0];
        }

        private static DateTime? GetTime(byte[] buffer, int offset)
        {
            DateTime time;
            return DateTime.TryParse(GetText(buffer, offset, 32), out time) ? time : (DateTime?)null;
        }

        private DateTime Now { get { return DateTime.Now + ClockOffset; } }

        /// <summary>
        /// The data of the reply to one command, or null to refuse it. Lists go into pending.
        /// </summary>
        private byte[] Handle(int command, byte[] data, Queue<byte[]> pending)
        {
            byte[] reply;
            switch (command)
            {
                case 0x0100: // time settings: zone, zone name, sync type, NTP server
                    reply = new byte[98];
                    PutText(reply, 1, "Local", 32);
                    PutText(reply, 34, NtpServer, 64);
                    return reply;
                case 0x030A:
                    ClockOffset = DateTime.Parse(GetText(data, 1, 32)) - DateTime.Now;
                    NtpServer = GetText(data, 34, 64);
                    return new byte[0];
                case 0x0102: // user count, then one GET_NEXT_RECORD per user
                    pending.Clear();
                    foreach (User user in Users)
                        pending.Enqueue(EncodeUser(user));
                    reply = new byte[4];
                    Put(reply, 0, Users.Count, 4);
                    return reply;
                case 0x01AD: // record count for a user (0: all) from a start time, then one GET_NEXT_RECORD each
                    {
                        uint user_id = Get(data, 0, 4);
                        DateTime? start = GetTime(data, 4), end = GetTime(data, 36);
                        pending.Clear();
                        foreach (Record r in Records.Where(r => (user_id == 0 || r.User == user_id) && (start == null || r.Time >= start) && (end == null || r.Time <= end)))
                            pending.Enqueue(EncodeRecord(r));
                        reply = new byte[4];
                        Put(reply, 0, pending.Count, 4);
                        return reply;
                    }
                case 0x0304: // delete the records of a user (0: all) up to a time (zeros: all)
                    {
                        uint user_id = Get(data, 0, 4);
                        DateTime? deadline = GetTime(data, 4);
                        Records.RemoveAll(r => (user_id == 0 || r.User == user_id) && (deadline == null || r.Time <= deadline));
                        return new byte[0];
                    }
                case 0x0302: // user information, in the layout GET_NEXT_RECORD answers with
                    {
                        User user = FindUser(Get(data, 1, 4));
                        if (user == null)
                            Users.Add(user = new User { ID = Get(data, 1, 4) });
                        uint card;
                        user.Card = uint.TryParse(GetText(data, 5, 32), out card) ? card : 0;
                        user.Name = GetText(data, 41, 32);
                        user.Status = data[77];
                        return new byte[0];
                    }
                case 0x0106: // facial features of a user
                    {
                        User user = FindUser(Get(data, 0, 4));
                        return user == null ? null : Convert.FromBase64String(user.FacialFeatures ?? "");
                    }
                case 0x0306:
                    {
                        User user = FindUser(Get(data, 0, 4));
                        if (user == null)
                            return null;
                        user.FacialFeatures = Convert.ToBase64String(data, 4, data.Length - 4);
                        return new byte[0];
                    }
                default:
                    return null;
            }
        }

        private static byte[] EncodeUser(User user)
        {
            byte[] block = new byte[1 + 4 + 32 + 4 + 32 + 4 + 1 + 1 + 1 + 4];
            Put(block, 1, user.ID, 4);
            if (user.Card > 0)
                PutText(block, 5, user.Card.ToString(), 31);
            PutText(block, 41, user.Name, 31);
            block[77] = user.Status;
            block[78] = (byte)(user.FacialFeatures != null ? 1 : 0);
            return block;
        }

        private static byte[] EncodeRecord(Record record)
        {
            byte[] block = new byte[32 + 1 + 4 + 4 + 1 + 1 + 4 + 1];
            PutText(block, 0, record.Time.ToString(TIME_FORMAT), 31);
            Put(block, 33, record.User, 4);
            Put(block, 37, record.Score, 4);
            block[41] = record.Status;
            return block;
        }
    }
}
