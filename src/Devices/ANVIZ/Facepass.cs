/*
 * Facepass talks to the terminal over TCP using frames that SendData builds: a 10-byte header (two
 * 0x88 bytes, sequence, command and a big-endian data length) followed by data the caller has
 * already written at DATA_START_PTR. in_buffer and out_buffer are the same 16 KB array, so writing
 * a request overwrites the previous reply, and each result must be read before the next call.
 * Connect opens the socket, fetches a 4-byte challenge and authenticates with the username and an
 * MD5 of the password plus the challenge. Users and access records come back as a count reply
 * followed by one GET_NEXT_RECORD round trip per item, parsed by the nested AccessRecord and
 * FacepassUser classes. Status changes resend the user data that GetAllUsers cached in
 * enrolled_users.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ComponentModel;
using System.IO;

namespace RG.BioAcceso.Devices.ANVIZ
{
    public class Facepass: TADevice
    {
        /// <summary>
        /// 
        /// </summary>
        public class AccessRecord : TARecord
        {
            #region Atributos

            private byte category;
            private uint recognition_score;  // numérico, en el caso de ser acceso por huella y si se activo el campo "Luego de verificar huella digital mostrar "recognition score" en el display".
            private byte status;
            private byte photo_format;
            private uint photo_length;
            byte cause;

            #endregion

            #region Accesadores

            public byte Category { get { return category; } }

            public uint RecognitionScore { get { return recognition_score; } }

            public byte Status { get { return status; } }

            public byte Cause { get { return cause; } }

            #endregion

            // tamaño total del registro: 59 bytes
            // o si ocupa la foto 214 + tamaño de la foto
            public AccessRecord(uint device_id, byte[] buffer, int offset)
            {
                // fecha y hora: ASCII[32] + 1b
                string sdt = "";
                // Layout read from offset: a 32-byte date-time text, then category (1), employee
                // id (4), score (4), status (1), photo format (1), photo length (4) and cause (1).
                // All multi-byte numbers are big-endian.
                this.device_id = device_id;
                // Reads at most 32 characters and stops at the first zero byte, so a field with
                // all 32 bytes set needs no terminator.
                while (sdt.Length < 32 && buffer[offset] != 0)
                {
                    sdt += (char)buffer[offset];
                    offset++;
                }

                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot parse, an empty field included.
                this.datetime = DateTime.Parse(sdt);
                // Skips the rest of the 32-byte field. For example, 19 characters of "yyyy-MM-dd
                // HH:mm:ss" skip 13 more bytes, so category is always at offset + 32.
                offset += (32 - sdt.Length);

                category = buffer[offset++]; // 0x00: Normal, 0x10: Public

                // user id: uint32 + 1bEnabled
                this.employee_id = GetUint(buffer, offset, 4, false);
                // Both this field and the score are read with GetUint, most significant byte
                // first.
                offset += 4; // uint32 = 4 bytes         

                recognition_score = GetUint(buffer, offset, 4, false);
                offset += 4;
                // A nonzero score marks a face access and a zero score a card access.
                if (recognition_score > 0)
                    authentication_type = AuthenticationTypes.Face;
                else
                    authentication_type = AuthenticationTypes.Card;

                // Estado del acceso + 1bHabilitado
                status = buffer[offset++]; // 0x10: Disabled, "0x20: Expired, 0x40: Outside Time Frame

                photo_format = buffer[offset++];
                photo_length = GetUint(buffer, offset, 4, false);
                offset += 4; // uint32 = 4 bytes

                // Cause is the last byte read, at 32+1+4+4+1+1+4 = 47 bytes past the start, so the
                // fixed part of a record is 48 bytes.
                this.cause = buffer[offset++]; // 0: Normal, 2: access denied by verify fail, 1: Duress
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public class FacepassUser : User
        {
            // Enumeraciones

            /// <summary>
            /// Representa el estado de un usuario dentro del Facepass
            /// </summary>
            public enum StatusTypes
            {
                /// <summary>
                /// These values travel as the single status byte that EnrollUser writes and the
                /// constructor reads back.
                /// </summary>
                Normal = 0,
                Disabled = 1,
                LocalUser = 2,
            }

            /// <summary>
            /// Formatos de imagen soportados por el Facepass para foto del usuario
            /// </summary>
            public enum PictureFormats
            {
                /// <summary>
                /// None is never produced by a byte read from the device. It only marks the field
                /// before any format is known.
                /// </summary>
                None = -1,
                BMP = 0,
                JPG = 1
            }

            // atributos
            private PictureFormats picture_format = PictureFormats.None;
            private byte category;
            private uint department;
            private StatusTypes status;
            private bool face_is_enrolled;
            protected byte[] photo_file_bytes = null;
            byte[] facial_signature = null;

            // accessors
            /// <summary>
            /// Indica si el usuario tiene o no un rasgo facial registrado
            /// </summary>
            public bool FaceIsEnrolled { get { return face_is_enrolled; } }

            public StatusTypes Status { get { return status; } set { status = value; } }

            public uint CardID { get { return card_id; } }

            public PictureFormats PictureFormat { get { return picture_format; } }

            /// <summary>
            /// Returns 0 when no photo bytes were received.
            /// </summary>
            public uint PhotoFileSize
            {
                get
                {
                    if (photo_file_bytes != null)
                        return (uint)photo_file_bytes.Length;
                    else
                        return 0;
                }
            }

            public byte[] PhotoFileBytes { get { return photo_file_bytes; } }

            public byte[] FacialSignature { get { return facial_signature; } set { facial_signature = value; } }

            /// <summary>
            /// 
            /// </summary>
            /// <param name="buffer"></param>
            public FacepassUser(byte[] buffer, int ptr)
            {
                // Layout from ptr: category (1), user id (4), a 32-byte card id text, an applet id
                // (4, skipped), a 32-byte name, department (4), status (1), face flag (1), picture
                // format (1), photo length (4), then the photo bytes.
                category = buffer[ptr++];

                // user id: uint32
                this.ID = GetUint(buffer, ptr, 4, false);
                ptr += 4; // uint32 = 4 bytes

                // card id: ASCII[32]+1 byte
                string iddata = "";
                int j = 32;

                // Reads the card id text up to its zero byte. For example, "1234" followed by 0
                // leaves j at 28, and ptr += 28 lands on the byte after the 32-byte field. If all
                // 32 bytes are nonzero, the loop ends without converting anything and card_id
                // keeps its prior value.
                for (; j > 0; j--)
                {
                    if (buffer[ptr] != 0)
                    {
                        iddata += (char)buffer[ptr];
                        ptr++;
                    }
                    else
                    {
                        try
                        {
                            // Text with no digits, including an empty field, raises
                            // FormatException and becomes 0. A value above uint.MaxValue raises
                            // OverflowException, which is not caught here.
                            this.card_id = Convert.ToUInt32(iddata);
                        }
                        catch (FormatException)
                        {
                            this.card_id = 0;
                        }
                        // Skips the zero byte and any padding that remains in the 32-byte field.
                        ptr += j;
                        j = 0;
                        break;
                    }
                }

                // uni applet user id: uint32
                ptr += 4; // uint32 = 4 bytes

                // nombre: ASCII[32]+1byte
                short_name = "";
                // The name field is handled the same way. A zero first byte leaves short_name
                // empty.
                int i = 32;
                for (; i > 0; i--)
                {
                    if (buffer[ptr] != 0)
                    {
                        short_name += (char)buffer[ptr];
                        ptr++;
                    }
                    else
                    {
                        ptr += i;
                        i = 0;
                        break;
                    }
                }

                // Department, like the other multi-byte numbers here, is big-endian.
                department = GetUint(buffer, ptr, 4, false);
                ptr += 4;

                status = (StatusTypes)buffer[ptr++];

                // facial enrolled
                this.face_is_enrolled = buffer[ptr] != 0;
                // Any nonzero flag byte counts as a face being enrolled.
                ptr++;

                // 0 gives BMP and 1 gives JPG. Other byte values become unnamed enum values.
                picture_format = (PictureFormats)buffer[ptr++];

                uint file_length = GetUint(buffer, ptr, 4, false);
                ptr += 4;
                // A zero length leaves photo_file_bytes null. Otherwise the length must fit in
                // what remains of the buffer: with a 16384-byte buffer and ptr at 100, a length of
                // 20000 throws.
                if (file_length > 0)
                {
                    if (ptr > buffer.Length || file_length > (uint)(buffer.Length - ptr))
                        throw new InvalidDataException(string.Format("Photo length {0} exceeds the received data", file_length));
                    photo_file_bytes = new byte[file_length];
                    Array.Copy(buffer, ptr, photo_file_bytes, 0, file_length);
                }
            }
        }

        // enumeraciones

        protected enum Commands : int
        {
            /// <summary>
            /// Each value is the 16-bit code sent big-endian in header bytes 4-5. Replies carry
            /// their own code in the same place, and SendData rejects RESPONSE_NACK.
            /// </summary>
            AUTH_GET_CHALLENGE = 0x0000,
            AUTH_AUTHENTICATE = 0x0001,

            GET_TERMINAL_TIME = 0x0100,
            GET_DEPARTMENTS = 0x0101,
            GET_USER_INFORMATION = 0x0102,
            GET_ACCESS_RECORDS = 0x01AD,
            GET_SYSTEM_LOG = 0x0105,
            GET_USER_FACIAL_FEATURES = 0x0106,
            GET_NEXT_RECORD = 0x0200,

            SET_TIME_SETTINGS = 0x030A,
            SET_DEPARTMENT = 0x0301,
            SET_USER_INFORMATION = 0x0302,
            DELETE_RECORDS = 0x0304,
            UPDATE_USER_FACIAL_FEATURE = 0x0306,
            ENROLL_USER = 0x0307,
            OPEN_DOOR = 0x0309,

            RESPONSE_ACK = 0x0500,
            RESPONSE_NACK = 0x0501,

            GET_ACCESS_RECORDS_GO = 0x0700
        }

        // const
        protected const int DATA_START_PTR = 10;

        // atributos
        protected TcpClient tcpClient;
        /// <summary>
        /// Created by Connect and used by every SendData call.
        /// </summary>
        protected NetworkStream network_stream;
        /// <summary>
        /// The challenge bytes in reverse order. Authenticate appends them after the password
        /// before hashing.
        /// </summary>
        protected byte[] random_sequence;
        protected MD5 md5Calculator;

        /// <summary>
        /// The parameterless constructor replaces this value before any connection is made.
        /// </summary>
        protected int tcp_port = 5010;
        /// <summary>
        /// GetTimeSettings overwrites this value and SyncTimeAndDate sends it back.
        /// </summary>
        protected string ntp_server = "200.160.7.193";
        /// <summary>
        /// Connect replaces both credentials with settings.Username and settings.Password whenever
        /// those are non-empty.
        /// </summary>
        protected string password = "12345";
        protected string username = "admin";
        /// <summary>
        /// Goes into header bytes 2-3 and grows by one after each completed SendData, wrapping from
        /// 65535 to 0. GetRecords resets it when new_firmware is set.
        /// </summary>
        protected ushort sequence = 100;
        protected uint protocol_version = 0;  //Protocol version
        protected uint terminal_type = 0; // 0x03050300: Face Pass 2 Unified, 0x03010300: Face Pass Unified but may be Face Pass Attendance, 0x03030400: Face Pass Access
        protected string terminal_type_name; // Terminual name (unavailable on some terminal)
        /// <summary>
        /// Set by Authenticate from the reply, and 0 when the text is not a number.
        /// </summary>
        protected ulong terminal_serial_number = 0; // puede reportar 0
        protected byte time_zone = 0;
        protected byte time_sync_type = 0;
        /// <summary>
        /// Selects the 0x02 photo flag in GetRecords and the sequence reset done there.
        /// </summary>
        protected bool new_firmware = true;

        /// <summary>
        /// Latest record time that GetRecords has seen. GetNewRecords starts from it, and while it
        /// is null the request sends the all-zero time text.
        /// </summary>
        protected DateTime? recentmost_record = null;
        /// <summary>
        /// Cache whose Add keeps records sorted by time and drops exact duplicates.
        /// </summary>
        protected TARecordCollection records;
        /// <summary>
        /// When true, SendData passes each outgoing frame to LogIOBuffer before writing it.
        /// </summary>
        protected bool console_log_enabled = false;

        // accessors
        /// <summary>
        /// 
        /// </summary>
        public override bool Connected
        {
            get
            {
                // Disconnect closes the client without clearing it, so this property then depends
                // on tcpClient.Connected.
                return tcpClient != null && tcpClient.Connected;
            }
        }

        public bool ConsoleLogEnabled
        {
            get { return console_log_enabled; }
            set { console_log_enabled = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public override uint RecordsCount { get { return (uint)this.records.Count; } }

        public override int EnrolledUsersCount
        {
            get
            {
                // -1 means users were never loaded, which sets that case apart from a device with
                // zero users.
                if (enrolled_users == null)
                    return -1;

                return enrolled_users.Count;
            }
        }


        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public string Password
        {
            get { return password; }
            set
            {
                // Values of 16 characters or more are cut to their first 15. For example, a
                // 20-character password keeps characters 0 to 14.
                if (value.Length < 16)
                    password = value;
                else
                    password = value.Substring(0, 15);
            }
        }

        // métodos

        #region Constructores

        /// <summary>
        /// 
        /// </summary>
        public Facepass()
        {
            // The status and settings objects are created only if a base constructor has not
            // created them already.
            if (status == null)
                status = new TADeviceStatus();
            if (settings == null)
                settings = new TADeviceSettings();
            this.records = new TARecordCollection();
            settings.Name = "Facepass";
            // 0x4000 is 16384 bytes. Because out_buffer is the same array, every request
            // overwrites the last reply.
            in_buffer = new byte[0x00004000];
            out_buffer = in_buffer;
            // The (id, ip_address) constructor replaces this IP. The port is fixed for every
            // instance.
            settings.IP = "192.168.0.218";
            tcp_port = 33302;

            md5Calculator = MD5.Create();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ip_address"></param>
        public Facepass(uint id, string ip_address)
            :this()
        {
            this.settings.ID = id;
            this.settings.IP = ip_address;
        }

        #endregion

        #region Comunicacion

        /// <summary>
        /// Sends the header plus the data_length bytes already placed from byte 10. For example,
        /// GET_ACCESS_RECORDS with sequence 0x01A1 and 70 data bytes starts with 88 88 01 A1 01 AD
        /// 00 00 00 46. The method returns the total bytes read (header plus data), or 0 when no
        /// response is expected.
        /// </summary>
        protected int SendData(Commands command, int data_length, bool response_expected)
        {
            int n_read = 0;
            int command_code = (int)command;

            // los dos primeros bytes son la combinación mágica del protocolo
            out_buffer[0] = 0x88;
            out_buffer[1] = 0x88;

            // los siguientes dos bytes son el número de mensaje, no encuentro el uso
            out_buffer[2] = (byte)((sequence >> 8) & 0xFF);
            out_buffer[3] = (byte)(sequence & 0xFF);

            // siguientes dos bytes son el comando
            out_buffer[4] = (byte)((command_code >> 8) & 0xFF);
            out_buffer[5] = (byte)(command_code & 0xFF);

            // los siguientes 4 bytes son la longitud de la data
            // (el largo total de la respuesta es esta longitud + 10 bytes del header), en el caso del access log es por lote de registros
            out_buffer[6] = (byte)((data_length >> 24) & 0xFF);
            out_buffer[7] = (byte)((data_length >> 16) & 0xFF);
            out_buffer[8] = (byte)((data_length >> 8) & 0xFF);
            out_buffer[9] = (byte)(data_length & 0xFF);

            // Envía el comando al dispositivo
            if (this.console_log_enabled)
                LogIOBuffer(out_buffer, 0, DATA_START_PTR + data_length);

            // 10 + data_length must fit in the 16384-byte buffer.
            network_stream.Write(out_buffer, 0, DATA_START_PTR + data_length);

            if (response_expected)
            {
                // lee la respuesta
                int response_length = DATA_START_PTR;
                int packet_length = -1;
                Commands response = Commands.RESPONSE_ACK;
                // Reads until the 10-byte header has arrived. The header's length then raises the
                // target, so a declared length of 4 waits for 14 bytes. A single Read may bring in
                // more than that, in which case n_read exceeds the target.
                while (n_read < response_length)
                {
                    int count = network_stream.Read(in_buffer, n_read, in_buffer.Length - n_read);
                    // A Read that returns 0 means the device closed the connection.
                    if (count == 0)
                        throw new IOException(string.Format("Connection closed by '{0}'", settings.Name));
                    n_read += count;

                    if (n_read >= in_buffer.Length)
                        Console.WriteLine("ADVERTENCIA: Se recibio la maxima cantidad de bytes en el buffer de entrada ({0}).\r\nSe recomienda aumentar la capacidad del buffer de entrada", in_buffer.Length);

                    if (packet_length == -1 && n_read >= response_length)
                    {
                        // Only NACK is treated as a failure. Any other reply code is accepted.
                        response = (Commands)GetUint(in_buffer, 4, 2, false);

                        // longitud de datos que sigue en el packet
                        packet_length = (int)GetUint(in_buffer, 6, 4, false);
                        response_length = packet_length + DATA_START_PTR;
                        if (response == Commands.RESPONSE_NACK)
                            throw new NackException(string.Format("{0} command was rejected by '{1}'", command, settings.Name));
                        // Rejects lengths that do not fit after the header, at most 16374 bytes. A
                        // value above int.MaxValue turns negative in the cast and is rejected as
                        // well.
                        if (packet_length < 0 || packet_length > in_buffer.Length - DATA_START_PTR)
                            throw new InvalidDataException(string.Format("Response to {0} from '{1}' exceeds the input buffer ({2} bytes)", command, settings.Name, in_buffer.Length));
                    }
                }
            }

            // Reached only when no exception was thrown, so a failed exchange does not advance the
            // sequence.
            sequence++;

            return n_read; // retorna el tamaño total de data: longitud de datos que sigue en el packet + header de 10 bytes
        }

        #endregion

        #region Acciones

        #endregion

        #region Propiedades

        /// <summary>
        /// Like DeleteUser and DownloadAndCacheFingerprints, this operation is not supported on
        /// this terminal.
        /// </summary>
        public override void WriteFingerprint(uint userid, TADevice.Fingerprint fingerprint, uint slot)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the user's status as the last GetAllUsers left it.
        /// </summary>
        public override bool AccessIsAllowedToUser(uint user_id)
        {
            // Needs enrolled_users from GetAllUsers. Any status other than Disabled, LocalUser
            // included, counts as allowed.
            return ((FacepassUser)enrolled_users[user_id]).Status != FacepassUser.StatusTypes.Disabled;
        }

        public override void AllowAccessToUser(uint user_id)
        {
            // Allowing and denying both go through SetUserStatus, which resends the whole user
            // block.
            SetUserStatus(user_id, FacepassUser.StatusTypes.Normal);
        }

        public override void DenyAccessToUser(uint user_id)
        {
            SetUserStatus(user_id, FacepassUser.StatusTypes.Disabled);
        }

        /// <summary>
        /// Re-sends the user as the last GetAllUsers read it (name and card id) with the given status.
        /// </summary>
        protected void SetUserStatus(uint user_id, FacepassUser.StatusTypes status)
        {
            // The photo is sent with length 0 and no facial signature is uploaded.
            FacepassUser user = (FacepassUser)enrolled_users[user_id];
            EnrollUser(user_id, user.ShortName, null, FacepassUser.PictureFormats.None, null, user.CardID, status);
            // The cached status changes only after the device has accepted the block.
            user.Status = status;
        }

        public override void DeleteUser(uint userid)
        {
            throw new NotSupportedException();
        }

        public override void Enroll(User new_user)
        {
            // Sends an empty card id and the Normal status. UpdateUserData below does the same.
            EnrollUser(new_user.ID, new_user.ShortName, null, FacepassUser.PictureFormats.None, null);
        }

        public override void UpdateUserData(User user_master_data)
        {
            EnrollUser(user_master_data.ID, user_master_data.ShortName, null, FacepassUser.PictureFormats.None, null);
        }

        public override string GetSerialNumber()
        {
            // Decimal text of the serial number read during Authenticate, or "0" if none was
            // parsed.
            return terminal_serial_number.ToString();
        }

        // AUTHENTICATION STUFF

        protected void GetAuthenticationChallenge()
        {
            // Must run before Authenticate, which reads random_sequence.
            SendData(Commands.AUTH_GET_CHALLENGE, 0, true);
            if (random_sequence == null)
                random_sequence = new byte[4];
            // Reply bytes 10-13 are copied in reverse: in_buffer[13] goes to index 0 and
            // in_buffer[10] to index 3.
            for (int i = 0; i < 4; i++)
                random_sequence[i] = in_buffer[13 - i]; // al reves
        }

        protected void Authenticate()
        {
            // The request starts with the username in 16 bytes (bytes 10-25), zero-padded.
            // Characters beyond 16 are dropped, and each character keeps only its low byte.
            int ptr = DATA_START_PTR;

            // username
            int i = 0;
            while (i < 16)
            {
                if (i < username.Length)
                    out_buffer[ptr] = (byte)username[i];
                else
                    out_buffer[ptr] = 0; // pad
                i++; ptr++;
            }
            // The password and then the challenge are written from here only to be hashed. The
            // digest then overwrites them.
            int password_ptr = ptr;

            // With a 5-character password, the hash covers bytes 26-34 (5 + 4 bytes) and the
            // digest fills bytes 26-41, so ptr ends at 42.
            byte[] password_ascii = Encoding.ASCII.GetBytes(this.password);
            int j = 0;
            while (j < password_ascii.Length)
            {
                out_buffer[ptr] = password_ascii[j];
                j++; ptr++;
            }

            // el random AL REVES
            int k = 0;
            while (k < 4)
            {
                out_buffer[ptr] = random_sequence[k];
                k++; ptr++;
            }

            // el MD5 del username + password
            byte[] md5 = md5Calculator.ComputeHash(out_buffer, password_ptr, password_ascii.Length + 4);

            // ahora sí, copia el código MD5
            ptr = password_ptr; // apunta al inicio del password
            int l = 0;
            while (l < 16)
            {
                out_buffer[ptr] = md5[l];
                l++; ptr++;
            }

            // Data length is 16 + 16 = 32 bytes: the username and the MD5 that ends at ptr.
            SendData(Commands.AUTH_AUTHENTICATE, ptr - DATA_START_PTR, true);

            // The serial number is 16 ASCII bytes at reply offset 46, which is data offset 36.
            // TryParse fails on letters or zero bytes, and the value then falls back to 0.
            string serial_number = "";
            for (ptr = 46; ptr < 46 + 16; ptr++)
                serial_number += (char)in_buffer[ptr];

            if (!ulong.TryParse(serial_number, out terminal_serial_number))
                terminal_serial_number = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override void Connect()
        {
            // Any existing connection is closed before a new one is opened.
            if (tcpClient != null)
                Disconnect();

            tcpClient = new TcpClient(AddressFamily.InterNetwork);
            // The 5-second timeouts apply to the client. The stream read timeout is then set to 10
            // seconds.
            tcpClient.SendTimeout = tcpClient.ReceiveTimeout = 5000;
            tcpClient.Connect(this.settings.IP, tcp_port);
            network_stream = tcpClient.GetStream();

            network_stream.ReadTimeout = 10000;
            // authentication, with the credentials configured for this terminal
            if (!string.IsNullOrEmpty(settings.Username))
                Username = settings.Username;
            // The Password setter applies its 15-character cut to this value as well.
            if (!string.IsNullOrEmpty(settings.Password))
                Password = settings.Password;
            // The challenge must come first, because Authenticate hashes it together with the
            // password.
            GetAuthenticationChallenge();
            Authenticate();
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Disconnect()
        {
            if (network_stream != null)
                network_stream.Close();
            if (this.tcpClient != null)
                this.tcpClient.Close();
        }

        /// <summary>
        /// 
        /// </summary>
        public override void DownloadAndCacheFingerprints(uint user_id)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// 
        /// </summary>
        public void GetTimeSettings()
        {
            // Reply layout: byte 10 is the time zone code, bytes 11-42 the zone name, byte 43 the
            // sync type and bytes 44-107 the NTP server, each text zero-terminated.
            const int TIMEZONE_PTR = DATA_START_PTR + 0;
            const int TIMEZONE_LEN = 32;
            const int NTP_SERVER_LEN = 64;

            SendData(Commands.GET_TERMINAL_TIME, 0, true);

            // read the local time zone name
            string tzone = "";
            time_zone = in_buffer[TIMEZONE_PTR];
            int indx = 11;
            for (int i = 0; (i < TIMEZONE_LEN) && (in_buffer[indx] != 0); i++, indx++)
                tzone += (char)in_buffer[indx];

            indx = 43;
            time_sync_type = in_buffer[indx++];

            // The server name read here is what SyncTimeAndDate sends back later.
            this.ntp_server = "";
            for (int i = 0; (i < NTP_SERVER_LEN) && (in_buffer[indx] != 0); i++, indx++)
                ntp_server += (char)in_buffer[indx];
        }

        public override DateTime GetCurrentTimeAndDate()
        {
            return DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// Data layout: zone byte 0, the time as "yyyy-MM-dd HH:mm:ss" (19 characters and 13 zeros
        /// in 32 bytes), sync type 0 and the server in 64 bytes, 98 bytes in total.
        /// </summary>
        public override void SyncTimeAndDate(DateTime device_local_time)
        {
            int ptr = DATA_START_PTR;

            // time zone
            out_buffer[ptr++] = 0;

            byte[] time_local_bytes = Encoding.ASCII.GetBytes(device_local_time.ToString("yyyy-MM-dd HH:mm:ss"));
            int i = 0;
            while (i < 32)
            {
                if (i < time_local_bytes.Length)
                    out_buffer[ptr] = time_local_bytes[i];
                else
                    out_buffer[ptr] = 0;
                i++; ptr++;
            }

            // sync type
            out_buffer[ptr++] = 0;

            // sync server
            int k = 0;
            while (k < 64)
            {
                if (ntp_server != null && k < ntp_server.Length)
                    out_buffer[ptr] = (byte)ntp_server[k];
                else
                    out_buffer[ptr] = 0;
                k++; ptr++;
            }

            SendData(Commands.SET_TIME_SETTINGS, ptr - DATA_START_PTR, true);

            // Recorded only after the device has acknowledged the new time.
            this.lastTimeSync = DateTime.Now;
        }

        public override TARecord[] GetAllRecords()
        {
            if (this.records == null)
                this.records = new TARecordCollection();
            // The cache is replaced with everything the device returns from the fixed start time
            // onward.
            this.records.Clear();
            TARecord[] recs = GetRecords(0, new DateTime(2012, 10, 1), null);
            this.records.Add(recs); 
            this.last_integrity_scan = DateTime.Now;
            this.last_scan = DateTime.Now;
            return recs;
        }

        public override TARecord[] GetNewRecords()
        {
            if (this.records == null)
                this.records = new TARecordCollection();
            // TARecordCollection.Add drops a record with the same time, employee and device. A
            // record at the start time that is returned again is therefore not cached twice.
            TARecord[] recs = GetRecords(0, this.recentmost_record, DateTime.Now);
            this.records.Add(recs);
            this.last_scan = DateTime.Now;
            return recs;
        }

        /// <summary>
        /// The first reply gives the user count. Each user then takes its own GET_NEXT_RECORD round
        /// trip. The users are kept in enrolled_users. The flag arguments are not used.
        /// </summary>
        public override TADevice.User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too)
        {
            SendData(Commands.GET_USER_INFORMATION, 0, true);
            // The first reply holds the user count in bytes 10-13, big-endian.
            uint users = GetUint(in_buffer, DATA_START_PTR, 4, false);
            List<FacepassUser> ul = new List<FacepassUser>();

            for (uint i = 0; i < users; i++)
            {
                SendData(Commands.GET_NEXT_RECORD, 0, true);
                ul.Add(new FacepassUser(in_buffer, DATA_START_PTR));
            }

            // Replaces the previous cache completely, keyed by user ID.
            enrolled_users = new UserCollection();
            foreach (FacepassUser user in ul)
                enrolled_users.Add(user.ID, user);
            last_user_backup = DateTime.Now;
            return ul.ToArray();
        }

        public void EnrollUser(uint user_id, string short_name, byte[] picture_file_bytes, FacepassUser.PictureFormats photo_format, byte[] facial_signature)
        {
            // Card id 0 sends an empty card field, and the user is created with Normal status.
            EnrollUser(user_id, short_name, picture_file_bytes, photo_format, facial_signature, 0, FacepassUser.StatusTypes.Normal);
        }

        /// <summary>
        /// Builds the user block in the same layout FacepassUser reads. The card id (0: none) goes
        /// as text, department and the applet id are zero, and a null or empty photo is sent with
        /// length 0.
        /// </summary>
        public void EnrollUser(uint user_id, string short_name, byte[] picture_file_bytes, FacepassUser.PictureFormats photo_format, byte[] facial_signature, uint card_id, FacepassUser.StatusTypes status)
        {
            // Card id 0 becomes empty text, so its field is all zeros.
            string card = card_id > 0 ? card_id.ToString() : "";
            int ptr = DATA_START_PTR;
            out_buffer[ptr++] = 0x00; // categoria: normal

            // user id
            WriteUint(user_id, out_buffer, ref ptr, 4, false);

            // card id y uni applet user id
            int i = 0;
            // The 36 bytes cover the 32-byte card id field plus the 4-byte applet id. Card "1234"
            // gives '1','2','3','4' followed by 32 zeros.
            while (i < 36)
            {
                out_buffer[ptr] = (byte)(i < card.Length ? card[i] : 0);
                i++; ptr++;
            }

            // nombre del usuario
            i = 0;
            // Names longer than 32 characters are cut, and each character keeps only its low byte.
            while (i < 32)
            {
                if (short_name != null && i < short_name.Length)
                    out_buffer[ptr] = (byte)short_name[i];
                else
                    out_buffer[ptr] = 0;
                i++; ptr++;
            }

            // departamento
            i = 0;
            while (i < 4)
            {
                out_buffer[ptr] = 0;
                i++; ptr++;
            }

            // The face-enrolled flag is always sent as 1, whatever data is uploaded.
            out_buffer[ptr++] = (byte)status;
            out_buffer[ptr++] = 0x01; // rostro registrado

            // foto del usuario
            out_buffer[ptr++] = (byte)(picture_file_bytes != null ? (int)photo_format : 0);
            // Without a photo the block is 1+4+36+32+4+1+1+1+4 = 84 bytes. A photo is added after
            // it, so it must be at most 16290 bytes or Array.Copy throws. An empty array still
            // writes its format byte but a length of 0.
            if (picture_file_bytes != null && picture_file_bytes.Length > 0)
            {
                WriteUint((uint)picture_file_bytes.Length, out_buffer, ref ptr, 4, false);
                Array.Copy(picture_file_bytes, 0, out_buffer, ptr, picture_file_bytes.Length);
                ptr += picture_file_bytes.Length;
            }
            else
            {
                // de todo tipo de foto de longitud cero
                WriteUint(0, out_buffer, ref ptr, 4, false);
            }

            // The facial signature follows only after the device has accepted the user block.
            SendData(Commands.SET_USER_INFORMATION, ptr - DATA_START_PTR, true);

            // la facial
            if (facial_signature != null)
                UploadFacialSignature(user_id, facial_signature);
        }

        public byte[] GetFacialSignature(uint user_id)
        {
            byte[] template = null;

            int ptr = DATA_START_PTR;
            WriteUint(user_id, out_buffer, ref ptr, 4, false);

            System.Console.WriteLine("Extrayendo template facial del usuario {0}...", user_id);

            // The request data is the 4-byte user id alone.
            int n = SendData(Commands.GET_USER_FACIAL_FEATURES, 4, true);
            // Offset 6 is the header's data-length field, so the whole data part is the template.
            // For example, a length of 2048 means bytes 10-2057.
            ptr = 6;
            uint faceData_ln = GetUint(in_buffer, ptr, 4, false);

            System.Console.WriteLine("Respuesta recibida ({0} bytes)! El template tiene una longitud de {1} bytes", n, faceData_ln);

            // A zero length returns null and leaves the cache untouched.
            if (faceData_ln > 0)
            {
                template = new byte[faceData_ln];
                ptr = DATA_START_PTR;
                for (int i = 0; i < faceData_ln; i++, ptr++)
                {
                    template[i] = in_buffer[ptr];
                }

                // The template is cached only if users are loaded and this user is among them.
                if (this.enrolled_users != null && this.enrolled_users.ContainsKey(user_id))
                    (this.enrolled_users[user_id] as FacepassUser).FacialSignature = template;
            }

            return template;
        }

        public void UploadFacialSignature(uint user_id, byte[] facial_signature)
        {
            // Data is the user id followed by the signature, so the signature can be at most 16370
            // bytes.
            int ptr = DATA_START_PTR;

            // user id
            WriteUint(user_id, out_buffer, ref ptr, 4, false);

            // la firma facial
            Array.Copy(facial_signature, 0, out_buffer, ptr, facial_signature.Length);

            SendData(Commands.UPDATE_USER_FACIAL_FEATURE, 4 + facial_signature.Length, true);
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Dispose()
        {
            // The MD5 instance is cleared, so the object cannot authenticate again after Dispose.
            this.Disconnect();
            this.md5Calculator.Clear();
        }

        public TARecord[] GetRecords(uint userid, DateTime? start_time, DateTime? end_time)
        {
            // Request: user id (4), start time text (32), end time text (32), photo flag (1) and
            // controller byte (1), 70 bytes in all. A null time sends "0000-00-00 00:00:00".
            int ptr = DATA_START_PTR;

            // user id
            out_buffer[ptr++] = (byte)((userid >> 24) & 0xFF);
            out_buffer[ptr++] = (byte)((userid >> 16) & 0xFF);
            out_buffer[ptr++] = (byte)((userid >> 8) & 0xFF);
            out_buffer[ptr++] = (byte)(userid & 0xFF);

            // start time
            byte[] start_time_bytes = Encoding.ASCII.GetBytes(start_time != null ? ((DateTime)start_time).ToString("yyyy-MM-dd HH:mm:ss") : "0000-00-00 00:00:00");
            int i = 0;
            while (i < 32)
            {
                if (i < start_time_bytes.Length)
                    out_buffer[ptr] = start_time_bytes[i];
                else
                    out_buffer[ptr] = 0;
                i++; ptr++;
            }

            // end time
            byte[] end_time_bytes = Encoding.ASCII.GetBytes(end_time != null ? ((DateTime)end_time).ToString("yyyy-MM-dd HH:mm:ss") : "0000-00-00 00:00:00");
            int k = 0;
            while (k < 32)
            {
                if (k < end_time_bytes.Length)
                    out_buffer[ptr] = end_time_bytes[k];
                else
                    out_buffer[ptr] = 0;
                k++; ptr++;
            }

            // enviar fotos
            out_buffer[ptr++] = (byte)(new_firmware ? 0x02 : 0x00);

            // dispositivo controlador
            out_buffer[ptr++] = 0;

            // The reset comes before the send. GET_ACCESS_RECORDS then goes out as 0x01A1 and the
            // first GET_NEXT_RECORD as 0x01A2.
            if (new_firmware)
                sequence = 0x00001A1; //Solo para los firmwares nuevos, en los viejos no funciona y al parecer el problema es que usa este valor en los demás request subsecuentes

            SendData(Commands.GET_ACCESS_RECORDS, ptr - DATA_START_PTR, true);

            // Record count, big-endian, from data bytes 10-13.
            uint records = GetUint(in_buffer, DATA_START_PTR, 4, false);
            List<TARecord> rec_list = new List<TARecord>();
            for (uint u = 0; u < records; u++)
            {
                SendData(Commands.GET_NEXT_RECORD, 0, true);
                TARecord rec = new AccessRecord(settings.ID, in_buffer, DATA_START_PTR);
                rec_list.Add(rec);
                // Keeps the latest time seen so that GetNewRecords continues from it.
                if (this.recentmost_record == null || rec.DateTime > this.recentmost_record)
                    this.recentmost_record = rec.DateTime;
            }
            return rec_list.ToArray();
        }

        /// <summary>
        /// 
        /// </summary>
        public override void DeleteRecords()
        {
            // Sends user 0 with the all-zero time text.
            DeleteRecords(0, "0000-00-00 00:00:00");
        }

        public void DeleteRecords(uint userid, DateTime deadline)
        {
            DeleteRecords(userid, deadline.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public void DeleteRecords(uint userid, string deadline)
        {
            // Data is the user id (4) and the deadline text in 32 bytes. Longer text is cut at 32,
            // so the length is always 36.
            int ptr = DATA_START_PTR;

            // user id
            out_buffer[ptr++] = (byte)((userid >> 24) & 0xFF);
            out_buffer[ptr++] = (byte)((userid >> 16) & 0xFF);
            out_buffer[ptr++] = (byte)((userid >> 8) & 0xFF);
            out_buffer[ptr++] = (byte)(userid & 0xFF);

            // start time
            byte[] deadline_bytes = Encoding.ASCII.GetBytes(deadline);
            int i = 0;
            while (i < 32)
            {
                if (i < deadline_bytes.Length)
                    out_buffer[ptr] = deadline_bytes[i];
                else
                    out_buffer[ptr] = 0;
                i++; ptr++;
            }

            SendData(Commands.DELETE_RECORDS, 36, true);
            this.last_record_cleaning = DateTime.Now;
        }

        #region Funciones para el manejo de arrays

        /// <summary>
        /// False reads the most significant byte first. For example, 00 00 01 AD gives 0x1AD; true
        /// reads the least significant byte first.
        /// </summary>
        protected static uint GetUint(byte[] buffer, int ptr, int bytes, bool little_endian)
        {
            // Big-endian trace with bytes=2 and the buffer 01 AD: exp starts at 8, giving n =
            // 0x0100, then 0x0100 | 0xAD = 0x1AD.
            uint n = 0;

            if (little_endian)
                for (int exp = 0; exp < bytes; exp++)
                    n |= (uint)buffer[ptr++] << (exp * 8);
            else
            {
                int i = 0;
                int exp = (bytes - 1) * 8;
                while (i < bytes)
                {
                    n |= (uint)buffer[ptr++] << exp;
                    i++; exp -= 8;
                }
            }
            return n;
        }

        /// <summary>
        /// Writes bytes bytes of number starting at ptr and advances ptr past them. 0x1AD in 4
        /// bytes is written as 00 00 01 AD big-endian, or AD 01 00 00 little-endian.
        /// </summary>
        protected static void WriteUint(uint number, byte[] buffer, ref int ptr, int bytes, bool little_endian)
        {
            int bt;
            int bits;
            if (little_endian)
            {
                for (bt = 0; bt < bytes; bt++)
                {
                    bits = (bt * 8);
                    buffer[ptr++] = (byte)((number >> bits) & 0xFF);
                }
            }
            else
            {
                int i = 0;
                while (i < bytes)
                {
                    bits = (bytes - 1 - i) * 8;
                    buffer[ptr++] = (byte)((number >> bits) & 0xFF);
                    i++;
                }
            }
        }

        #endregion

        #endregion
    }
}
