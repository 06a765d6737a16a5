// STAND-IN for an ANVIZ fingerprint terminal (the device is not here). It listens on
// <address>:5010 and answers the commands AnvizFPDevice and AnvizAccessControlDevice send, in the
// frame layout and reply lengths those methods expect. Its state lives in memory and starts from
// a seed file (stubs/anviz-sample.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using RG.BioAcceso.Devices.ANVIZ;

namespace BioAcceso.Stubs
{
    /// <summary>
    /// Handles each connection one command frame at a time. Serve reads the 8-byte header, then the
    /// data and a two-byte CRC. Under a lock on the terminal, Handle turns the command byte into
    /// reply data, or null to refuse it. A bad CRC, an unknown command and a refusal all get ack 1
    /// with no data. Otherwise the reply has ack 0, the command byte OR 0x80, the reply data and a
    /// new CRC. The clock is the host clock plus ClockOffset, and time zones and groups are kept
    /// only in memory, outside the seed XML.
    /// </summary>
    [XmlRoot("AnvizTerminal")]
    public class AnvizTerminal : StandInServer
    {
        public const int TCP_PORT = 5010;
        public const int TEMPLATE_LENGTH = 338;

        public class Fingerprint
        {
            [XmlAttribute] public byte Finger;
            [XmlText] public string Template;  // base64
        }

        public class User
        {
            [XmlAttribute] public uint ID;
            [XmlAttribute] public string Name = "";
            [XmlAttribute] public long Card = -1;
            [XmlAttribute] public string Passcode = "";
            [XmlAttribute] public byte Department;
            [XmlAttribute] public byte Group = 1;
            [XmlAttribute] public byte Mode;
            [XmlAttribute] public byte Special = 0x40;
            [XmlElement("Fingerprint")] public List<Fingerprint> Fingerprints = new List<Fingerprint>();
        }

        public class Record
        {
            [XmlAttribute] public uint User;
            [XmlAttribute] public DateTime Time;
            [XmlAttribute] public byte Auth = 1;
            [XmlAttribute] public byte State;
        }

        [XmlAttribute] public uint SerialNumber;
        [XmlAttribute] public string TypeCode = "T5PRO";
        /// <summary>Index of the first record not yet marked as read.</summary>
        [XmlAttribute] public int NewRecordsFrom;
        [XmlAttribute] public byte LockDelay = 3;
        [XmlAttribute] public byte DoorAlarmDelay;
        [XmlElement("User")] public List<User> Users = new List<User>();
        [XmlElement("Record")] public List<Record> Records = new List<Record>();

        [XmlIgnore] public TimeSpan ClockOffset;
        [XmlIgnore] public Dictionary<byte, byte[]> TimeZones = new Dictionary<byte, byte[]>();
        [XmlIgnore] public Dictionary<byte, byte[]> Groups = new Dictionary<byte, byte[]>();
        [XmlIgnore] public bool DoorOpen;
        [XmlIgnore] public int DoorOpenings;
        private int record_cursor, user_cursor;

        public static AnvizTerminal Load(string seed_path)
        {
            return LoadSeed<AnvizTerminal>(seed_path);
        }

        public User FindUser(uint id)
        {
            return Users.Find(u => u.ID == id);
        }

        protected override int Port { get { return TCP_PORT; } }

        protected override void Serve(NetworkStream stream)
        {
            byte[] frame = new byte[8 + 65535 + 2];
            while (true)
            {
                ReadFully(stream, frame, 0, 8);
                if (frame[0] != 0xA5)
                    continue;
                int length = (frame[6] << 8) | frame[7];
                ReadFully(stream, frame, 8, length + 2);
                byte[] data = new byte[length];
                Array.Copy(frame, 8, data, 0, length);

                byte[] reply_data;
                byte ack = 0x00;
                ushort crc = AnvizCrcCalculator.GetCRC16(frame, 8 + length);
                lock (this)
                {
                    if (crc != (frame[8 + length] | (frame[9 + length] << 8)))
                        reply_data = null;
                    else
                        reply_data = Handle(frame[5], data);
                }
                if (reply_data == null)
                {
                    ack = 0x01;
                    reply_data = new byte[0];
                }
                Output.WriteLine("ANVIZ 0x{0:X2} ({1} bytes) -> {2}", frame[5], length, ack == 0 ? "ok" : "NACK");

                byte[] reply = new byte[11 + reply_data.Length];
                Array.Copy(frame, 0, reply, 0, 5);
                reply[5] = (byte)(frame[5] | 0x80);
                reply[6] = ack;
                reply[7] = (byte)(reply_data.Length >> 8);
                reply[8] = (byte)reply_data.Length;
                Array.Copy(reply_data, 0, reply, 9, reply_data.Length);
                crc = AnvizCrcCalculator.GetCRC16(reply, 9 + reply_data.Length);
                reply[9 + reply_data.Length] = (byte)crc;
                reply[10 + reply_data.Length] = (byte)(crc >> 8);
                stream.Write(reply, 0, reply.Length);
            }
        }

        private DateTime Now { get { return DateTime.Now + ClockOffset; } }

        /// <summary>
        /// The data of the reply to one command, or null to refuse it.
        /// </summary>
        private byte[] Handle(byte command, byte[] data)
        {
            byte[] reply;
            switch (command)
            {
                case 0x24: // serial number, bytes 8 to 11
                    reply = new byte[16];
                    Put(reply, 8, SerialNumber, 4);
                    return reply;
                case 0x48: // device type code
                    reply = new byte[8];
                    Encoding.ASCII.GetBytes(TypeCode, 0, Math.Min(8, TypeCode.Length), reply, 0);
                    return reply;
                case 0x30: // info-set 1: firmware, sleep time, language, attendance state, command version
                    reply = new byte[18];
                    Encoding.ASCII.GetBytes("STUB1.00", 0, 8, reply, 0);
                    reply[13] = 4; // Spanish
                    reply[15] = 2;
                    reply[16] = 1;
                    return reply;
                case 0x32: // info-set 2
                    reply = new byte[15];
                    reply[7] = LockDelay;
                    reply[12] = DoorAlarmDelay;
                    return reply;
                case 0x33:
                    LockDelay = data[7];
                    DoorAlarmDelay = data[12];
                    return new byte[0];
                case 0x3A: // TCP/IP settings
                    reply = new byte[27];
                    Put(reply, 0, 0xFFFFFF00, 4);
                    Put(reply, 4, 0x02000000A500L | SerialNumber, 6);
                    Put(reply, 19, TCP_PORT, 2);
                    return reply;
                case 0x3B:
                    return new byte[0];
                case 0x3C: // record summary: users, fingerprints, passwords, cards, records, new records
                    reply = new byte[18];
                    Put(reply, 0, Users.Count, 3);
                    Put(reply, 3, Users.Sum(u => u.Fingerprints.Count), 3);
                    Put(reply, 6, Users.Count(u => u.Passcode != ""), 3);
                    Put(reply, 9, Users.Count(u => u.Card >= 0), 3);
                    Put(reply, 12, Records.Count, 3);
                    Put(reply, 15, Records.Count - NewRecordsFrom, 3);
                    return reply;
                case 0x40: // records: 1 starts on all, 2 on the new ones, 0 continues
                    if (data[0] == 1)
                        record_cursor = 0;
                    else if (data[0] == 2)
                        record_cursor = NewRecordsFrom;
                    int records = Math.Max(0, Math.Min(data[1], Records.Count - record_cursor));
                    reply = new byte[1 + 14 * records];
                    reply[0] = (byte)records;
                    for (int i = 0, ptr = 1; i < records; i++, ptr += 14)
                    {
                        Record r = Records[record_cursor++];
                        Put(reply, ptr, r.User, 5);
                        Put(reply, ptr + 5, (long)(r.Time - new DateTime(2000, 1, 2)).TotalSeconds, 4);
                        reply[ptr + 9] = r.Auth;
                        reply[ptr + 10] = r.State;
                    }
                    return reply;
                case 0x4E: // 0 deletes every record, 1 marks them all as read
                    reply = new byte[3];
                    Put(reply, 0, Records.Count, 3);
                    if (data[0] == 0)
                        Records.Clear();
                    NewRecordsFrom = Records.Count;
                    return reply;
                case 0x72: // users, unicode layout of 40 bytes each
                    if (data[0] == 1)
                        user_cursor = 0;
                    int users = Math.Max(0, Math.Min(data[1], Users.Count - user_cursor));
                    reply = new byte[1 + 40 * users];
                    reply[0] = (byte)users;
                    for (int i = 0, ptr = 1; i < users; i++, ptr += 40)
                        EncodeUser(Users[user_cursor++], reply, ptr);
                    return reply;
                case 0x73: // upload one user, 41 bytes unicode or 31 ansi
                    return DecodeUser(data) ? new byte[2] : null;
                case 0x44: // download a fingerprint
                    {
                        User user = FindUser(Get(data, 1, 4));
                        Fingerprint fp = user == null ? null : user.Fingerprints.Find(f => f.Finger == data[5]);
                        if (fp == null)
                            return null;
                        reply = new byte[TEMPLATE_LENGTH];
                        byte[] template = Convert.FromBase64String(fp.Template);
                        Array.Copy(template, reply, Math.Min(template.Length, TEMPLATE_LENGTH));
                        return reply;
                    }
                case 0x45: // upload a fingerprint
                    {
                        User user = FindUser(Get(data, 0, 5));
                        if (user == null)
                            return null;
                        user.Fingerprints.RemoveAll(f => f.Finger == data[5]);
                        user.Fingerprints.Add(new Fingerprint { Finger = data[5], Template = Convert.ToBase64String(data, 6, TEMPLATE_LENGTH) });
                        return new byte[0];
                    }
                case 0x4C: // delete a user
                    return Users.RemoveAll(u => u.ID == Get(data, 1, 4)) > 0 ? new byte[0] : null;
                case 0x4D:
                    Users.Clear();
                    return new byte[0];
                case 0x38: // clock
                    DateTime now = Now;
                    return new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
                case 0x39:
                    ClockOffset = new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], data[5]) - DateTime.Now;
                    return new byte[0];
                case 0x51: // time zone: id and 14 hour/minute pairs
                    TimeZones[data[0]] = data;
                    return new byte[0];
                case 0x53: // group: id and 4 time zones
                    Groups[data[0]] = data;
                    return new byte[0];
                case 0x5E: // open the door
                    DoorOpen = true;
                    DoorOpenings++;
                    return new byte[0];
                case 0x2F: // special (door) state
                    reply = new byte[8];
                    reply[0] = (byte)(DoorOpen ? 1 : 0);
                    return reply;
                default:
                    return null;
            }
        }

        private static void EncodeUser(User user, byte[] buffer, int ptr)
        {
            Put(buffer, ptr, user.ID, 5);
            if (user.Passcode == "")
                Put(buffer, ptr + 5, 0xFFFFFF, 3);
            else
                Put(buffer, ptr + 5, (user.Passcode.Length << 20) | int.Parse(user.Passcode), 3);
            Put(buffer, ptr + 8, user.Card >= 0 ? user.Card : 0xFFFFFFFF, 4);
            byte[] name = Encoding.BigEndianUnicode.GetBytes(user.Name.Length > 10 ? user.Name.Substring(0, 10) : user.Name);
            Array.Copy(name, 0, buffer, ptr + 12, name.Length);
            ptr += 32;
            buffer[ptr++] = user.Department;
            buffer[ptr++] = user.Group;
            buffer[ptr++] = user.Mode;
            int mask = 0;
            foreach (Fingerprint fp in user.Fingerprints)
                mask |= 1 << (fp.Finger - 1);
            Put(buffer, ptr, mask, 2);
            buffer[ptr + 4] = user.Special;
        }

        private bool DecodeUser(byte[] data)
        {
            int name_length = data.Length - 21;
            if (data[0] != 1 || (name_length != 20 && name_length != 10))
                return false;
            uint id = Get(data, 1, 5);
            User user = FindUser(id);
            if (user == null)
                Users.Add(user = new User { ID = id });
            uint passcode = Get(data, 6, 3);
            user.Passcode = passcode == 0xFFFFFF ? "" : (passcode & 0xFFFFF).ToString().PadLeft((int)(passcode >> 20), '0');
            uint card = Get(data, 9, 4);
            user.Card = card == 0xFFFFFFFF ? -1 : (long)card;
            user.Name = (name_length == 20 ? Encoding.BigEndianUnicode.GetString(data, 13, 20) : Encoding.ASCII.GetString(data, 13, 10)).TrimEnd('\0');
            int ptr = 13 + name_length;
            user.Department = data[ptr];
            user.Group = data[ptr + 1];
            user.Mode = data[ptr + 2];
            user.Special = data[ptr + 7];
            return true;
        }
    }
}
