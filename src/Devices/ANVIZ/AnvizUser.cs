using System;
using RG.BioAcceso.AccessControl;
using System.Xml.Serialization;
using RG.BioAcceso.Daemons;

namespace RG.BioAcceso.Devices.ANVIZ
{
    /// <summary>
    /// Employee data as held by an ANVIZ device; the byte constructor and Update(byte[]...) decode
    /// the device's user record format.
    /// </summary>
    [XmlRoot]
    public class AnvizUser : TADevice.User
    {
        private AnvizFPDevice device;
        /// <summary>
        /// There is no per-user change stamp on the device, so LastUpdate cannot show edits to the
        /// name or ID.
        /// </summary>
        private ulong last_update;	//The motherboards do not keep track of user last change
        private uint id_on_device;
        private string passcode;
        private CardIdTypes card_id_length;
        private long card_code;
        private byte department, group, attendance_mode;
        private AccessTimeTable dayly_access_table;
        private ushort enrolled_fingerprints;
        private byte pwd_msb;
        private byte keep;
        private bool access_allowed = true;
        private bool retired;

        /// <summary>
        /// La máquina lleva cuenta de los cambios globales de un usuario en la fecha última de cambio en
        /// la plantilla digital y en la prioridad de horarios.
        /// En otras palabras, las Motherboards no llevan el control de los cambios realizados a un usuario de manera absoluta. Por
        /// ejemplo, no es posible preguntarle a la maquina si un determinado usuario ha cambiado desde que hemos sincronizado con ella 
        /// por última vez. Por esta razón en el sistema sincronizable no se toman acciones si unicamente ha cambiado el nombre o el ID del
        /// usuario, pues no podemos saberlo. Lo mejor es no cambiarle el ID a un usuario, pues eso pondrá a la máquina y al Sistema sincronizable
        /// en un serio problema de incoherencia.
        /// La máquina sí lleva el control de la fecha de los cambios realizados a características como los horarios o las plantillas digitales.
        /// A este campo de la clase usuario se le asigna ese valor.
        /// </summary>
        [XmlAttribute]
        public ulong LastUpdate
        {
            get { return last_update; }
        }

        /// <summary>
        /// Dispositivo que controla al usuario.
        /// </summary>
        [XmlIgnore]
        public AnvizFPDevice Device{ set { device = value; } }

        /// <summary>
        /// Constructor por omisión.
        /// </summary>
        public AnvizUser()
            : base()
        {
        }

        /// <summary>
        /// Constructor de la clase usuario.
        /// </summary>
        /// <param name="id">Identificador del empleado.</param>
        /// <param name="name_on_device">Nombre corto del empleado en el dispositivo.</param>
        /// <param name="is_admin">Especifica si el empleado es administrador o no.</param>
        /// <param name="fingerprints">Plantilla de huellas digitales correspondientes al empleado, la cual debe comprender 8 elementos.</param>
        public AnvizUser(uint id, string name_on_device, bool is_admin, TADevice.Fingerprint[] fingerprints)
            : base()
        {
            this.id = id;
            this.short_name = name_on_device;
            this.IsAdmin = is_admin;
            this.fingerprints = fingerprints;
        }

        /// <summary>
        /// Constructor de la clase usuario que a partir del empleado genérico instancia el especializado para un dispositivo como el T5.
        /// </summary>
        /// <param name="employee">Empleado generico tal como queda definido en el Sincronizable de BioAcceso.</param>
        /// <param name="device">Dispositivo donde queda el sincronizador.</param>
        public AnvizUser(TADevice.User employee, AnvizFPDevice device)
            : base()
        {
            id = employee.ID;
            attendance_mode = device.DefaultAttendanceMode;
            short_name = employee.ShortName;
            fingerprints = employee.Fingerprints;
            // -1 means no card; the CardCode getter also shows the 0x00FFFFFF sentinel as -1.
            card_code = -1;
            passcode = "";
            department = 0;
            dayly_access_table = null;
            group = device.DefaultGroup;
            this.device = device;
        }

        /// <summary>
        /// Constructor que carga el trabajador de un arreglo de bytes proveniente de una máquina ANVIZ.
        /// </summary>
        /// <param name="user_id">Id del trabajador cargado.</param>
        /// <param name="in_buffer">Buffer de donde tomar los datos de este usuario</param>
        /// <param name="ptr">Índice de en donde comienza el trabajador</param>
        /// <param name="command">Comando que invocó o lo que es lo mismo, el formato del usuario</param>
        /// <param name="unicode_encoding">True si la máquina reporta en unicode, false si en alfanumericos de 21 caracteres</param>
        /// <param name="device">Dispositivo que controla este usuario.</param>
        public AnvizUser(uint user_id, byte[] in_buffer, ref int ptr, byte command, bool unicode_encoding, AnvizFPDevice device)
            : this()
        {
            this.device = device;
            this.id = user_id;

            // Three 0xFF bytes mean there is no passcode; otherwise the high nibble of the first
            // byte holds the digit count and the remaining 20 bits hold the value.
            if (in_buffer[ptr] == 0xFF && in_buffer[ptr + 1] == 0xFF && in_buffer[ptr + 2] == 0xFF)//No passcode on device
            {
                passcode = null;
                ptr += 3;
            }
            else
            {
                int passcode_length = in_buffer[ptr] >> 4;//The passcode length is stored in the highest nibble
                int pwd = (in_buffer[ptr++] & 0x0F) << 16;
                pwd |= in_buffer[ptr++] << 8;
                pwd |= in_buffer[ptr++];

                // The number is padded with zeros back to its stored length, so for example a
                // length of 4 and a value of 42 gives "0042".
                passcode = pwd.ToString();
                while (passcode.Length < passcode_length)
                    passcode = "0" + passcode;
            }
            // Four 0xFF bytes mean there is no card (-1), as UploadEmployeeInfo writes it.
            uint card = SerializationToolbox.GetUint(in_buffer, ref ptr, 4);
            card_code = (card == 0xFFFFFFFF) ? -1L : card;

            short_name = "";

            switch (command)
            {
                case 0x22: //BIO_INFO_DATA_4
                    // The 0x22 format holds 64 name bytes; only bytes from 1 to 254 are kept, and
                    // each is taken as one character.
                    for (int i = 0; i < 64; i++)//Por compatibilidad con firmwares viejos
                    {
                        if (in_buffer[ptr] > 0 && in_buffer[ptr] < 0xFF)
                            short_name += (char)in_buffer[ptr];//Utf-16 simple
                        ptr++;
                    }
                    break;
                case 0x42: //BIO_INFO_DATA_8_1
                case 0x72: //BIO_INFO_DATA_32
                    if (unicode_encoding)
                    {
                        if (in_buffer[ptr] == 0 && in_buffer[ptr + 1] == 0)
                            short_name = "";//No hay nombre
                        else
                        {
                            // The bytes of each 2-byte character are swapped so UTF-16LE can
                            // decode them. This changes the caller's buffer in place, so the bytes
                            // cannot be decoded a second time.
                            for (int i = ptr, end = ptr + 20; i < end; i += 2)//Vamos a leer 10 caracteres unicode
                            {
                                byte lsb = in_buffer[i];
                                in_buffer[i] = in_buffer[i + 1];
                                in_buffer[i + 1] = lsb;
                            }

                            short_name = System.Text.Encoding.Unicode.GetString(in_buffer, ptr, 20).Replace("\0", string.Empty).Trim();
                        }

                        // ptr always moves past the 20 name bytes, even when the name is empty.
                        ptr += 20;
                    }
                    else
                    {
                        for (int i = 0; i < 10; i++)//Not Unicode here
                        {
                            if (in_buffer[ptr] > 0 && in_buffer[ptr] < 0xFF)
                                short_name += (char)in_buffer[ptr];//ascii simple
                            ptr++;
                        }
                    }
                    break;
                // Any other command has no name field, so ptr stays where it is and the bytes that
                // follow are read as the department.
                default:
                    break;
            }

            this.department = in_buffer[ptr++];
            this.group = in_buffer[ptr++];
            this.attendance_mode = in_buffer[ptr++];
            // Bitmask of enrolled fingers, stored high byte first; FingerIsEnrolled tests one bit
            // per finger.
            this.enrolled_fingerprints = (ushort)(in_buffer[ptr++] << 8);
            this.enrolled_fingerprints |= in_buffer[ptr++];
            this.pwd_msb = in_buffer[ptr++];
            this.keep = in_buffer[ptr++];
            // Goes through the setter, so the admin flag and the card ID length are taken from
            // this byte.
            this.SpecialInfoByte = in_buffer[ptr++];
        }

        /// <summary>
        /// Decodes exactly as the byte constructor does, but into this existing instance; the two
        /// must be kept the same.
        /// </summary>
        public void Update(byte[] in_buffer, ref int ptr, byte command, bool unicode_encoding)
        {
            if (in_buffer[ptr] == 0xFF && in_buffer[ptr + 1] == 0xFF && in_buffer[ptr + 2] == 0xFF)//No passcode on device
            {
                passcode = null;
                ptr += 3;
            }
            else
            {
                int passcode_length = in_buffer[ptr] >> 4;//The passcode length is stored in the highest nibble
                int pwd = (in_buffer[ptr++] & 0x0F) << 16;
                pwd |= in_buffer[ptr++] << 8;
                pwd |= in_buffer[ptr++];

                passcode = pwd.ToString();
                while (passcode.Length < passcode_length)
                    passcode = "0" + passcode;
            }
            uint card = SerializationToolbox.GetUint(in_buffer, ref ptr, 4);
            card_code = (card == 0xFFFFFFFF) ? -1L : card;

            short_name = "";

            switch (command)
            {
                case 0x22: //BIO_INFO_DATA_4
                    for (int i = 0; i < 64; i++)//Por compatibilidad con firmwares viejos
                    {
                        if (in_buffer[ptr] > 0 && in_buffer[ptr] < 0xFF)
                            short_name += (char)in_buffer[ptr];//Utf-16 simple
                        ptr++;
                    }
                    break;
                case 0x42: //BIO_INFO_DATA_8_1
                case 0x72: //BIO_INFO_DATA_32
                    if (unicode_encoding)
                    {
                        if (in_buffer[ptr] == 0 && in_buffer[ptr + 1] == 0)
                            short_name = "";//No hay nombre
                        else
                        {
                            for (int i = ptr, end = ptr + 20; i < end; i += 2)//Vamos a leer 10 caracteres unicode
                            {
                                byte lsb = in_buffer[i];
                                in_buffer[i] = in_buffer[i + 1];
                                in_buffer[i + 1] = lsb;
                            }

                            short_name = System.Text.Encoding.Unicode.GetString(in_buffer, ptr, 20).Replace("\0", string.Empty).Trim();
                        }

                        ptr += 20;
                    }
                    else
                    {
                        for (int i = 0; i < 10; i++)//Not Unicode here
                        {
                            if (in_buffer[ptr] > 0 && in_buffer[ptr] < 0xFF)
                                short_name += (char)in_buffer[ptr];//ascii simple
                            ptr++;
                        }
                    }
                    break;
                default:
                    break;
            }

            this.department = in_buffer[ptr++];
            this.group = in_buffer[ptr++];
            this.attendance_mode = in_buffer[ptr++];
            this.enrolled_fingerprints = (ushort)(in_buffer[ptr++] << 8);
            this.enrolled_fingerprints |= in_buffer[ptr++];
            this.pwd_msb = in_buffer[ptr++];
            this.keep = in_buffer[ptr++];
            this.SpecialInfoByte = in_buffer[ptr++];
        }

        /// <summary>
        /// Especifica si el dedo en cuestión tiene huella digital enrolada o no.
        /// </summary>
        /// <param name="finger_index">Índice del dedo (de 1 a 20)</param>
        /// <returns>Si el dedo tiene huella enrolada</returns>
        public bool FingerIsEnrolled(uint finger_index)
        {
            // finger_index runs from 1 to 20; an index of 0 gives a shift of -1, which C# masks to
            // bit 31.
            uint bit = (uint)(1 << ((int)finger_index - 1));//El índice va de 1 a 20

            return (enrolled_fingerprints & bit) != 0;
        }

        public AnvizUser.CardIdTypes CardIdLength
        {
            get { return card_id_length; }
            set
            {
                card_id_length = value;
            }
        }

        /// <summary>
        /// Configura el valor en hexadecimal del byte que codifica las características específicas del usuario
        /// que se encuentra enrolado en la máquina.
        /// </summary>
        public byte SpecialInfoByte
        {
            get
            {
                byte ret = 0;
                // A non-admin gets 0x40; an admin gets 0xC0. Only bit 0x10 is added after that,
                // for 32-digit card IDs.
                if (is_admin)
                    ret |= 0xC0;
                else
                    ret = 0x40;
                if (card_id_length == AnvizUser.CardIdTypes._32digits)
                    ret |= 0x10;

                return ret;
            }
            set
            {
                // The admin flag needs both of the high bits set; 0x40 alone counts as a non-admin
                // user.
                is_admin = ((value & 0xC0) == 0xC0);
                card_id_length = (value & 0x10) == 0x10 ? CardIdTypes._32digits : CardIdTypes._24digits;
            }
        }

        [XmlIgnore]
        public AccessTimeTable DaylyAccessTable
        {
            get { return dayly_access_table; }
            set
            {
                dayly_access_table = value;
            }
        }

        [XmlAttribute]
        public bool AccessAllowed
        {
            get { return access_allowed; }
            set
            {
                if (value != access_allowed)
                {
                    byte old_group = group;
                    access_allowed = value;
                    if (device != null)
                    {
                        try
                        {
                            // Access is shown on the device through the group: 1 allows access, 0
                            // blocks it. Setting Group uploads the change to the device.
                            Group = value ? 1 : 0;
                        }
                        catch (Exception ex)
                        {
                            // the device keeps the old access, and so does this user
                            access_allowed = !value;
                            group = old_group;
                            BACloudDaemon.TraceManager.Trace("Ocurrio un error al intentar cambiar el tipo de acceso al empleado \"" + short_name + "\": " + ex.Message, System.Diagnostics.TraceLevel.Error);
                        }
                    }
                }
            }
        }

        [XmlAttribute]
        public bool Retired { get { return retired; } }

        public enum CardIdTypes
        {
            _24digits,
            _32digits
        };

        //----------------------------- CONFIGURABLE FIELDS ---------------

        [ConfigurableProperty("Código Tarjeta", 20)]
        [XmlIgnore]
        public long CardCode
        {
            // 0x00FFFFFF is how the device marks "no card"; callers see it as -1.
            get { return card_code == 0x00FFFFFF ? -1 : card_code; }
            set
            {
                if (value == card_code) return;

                // Any value that is negative, or 0x00FFFFFF or higher (0xFFFFFFFF or higher with
                // 32-digit card IDs), is stored as the "no card" sentinel.
                if (value >= 0 && (value < 0x00FFFFFF || card_id_length == CardIdTypes._32digits && value < 0xFFFFFFFF)) 
                    card_code = value;
                else
                    card_code = 0x00FFFFFF;

                // Every change is sent to the device straight away, so assigning a value has a
                // network cost.
                if (device != null)
                    device.UploadEmployeeInfo(this, 0x01, 1);
            }
        }

        [ConfigurableProperty("Forma de Autorizacion", 21)]
        [XmlIgnore]
        public int AttendanceMode
        {
            get { return attendance_mode; }
            set
            {
                if (value != attendance_mode)
                {
                    // The old value is kept so it can be restored if the upload fails; the
                    // exception is then thrown again.
                    int old = attendance_mode;

                    // Values outside 0..255 are cut down to their low byte.
                    attendance_mode = (byte)value;

                    if (device != null)
                    {
                        try
                        {
                            device.UploadEmployeeInfo(this, 0x00, 1);
                        }
                        catch (Exception ex)
                        {
                            attendance_mode = (byte)old;
                            // "throw ex" resets the stack trace to this point.
                            throw ex;
                        }
                    }
                }
            }
        }

        [ConfigurableProperty("Departamento", 100)]
        [XmlIgnore]
        public int Department
        {
            get { return department; }
            set
            {
                if (value != department)
                {
                    department = (byte)value;

                    if (device != null)
                        device.UploadEmployeeInfo(this, 0x00, 1);
                }
            }
        }

        [ConfigurableProperty("Grupo", 101)]
        [XmlIgnore]
        public int Group
        {
            get { return group; }
            set
            {
                if (value != group)
                {
                    group = (byte)value;

                    if (device != null)
                        device.UploadEmployeeInfo(this, 0x00, 1);
                }
            }
        }

        [XmlIgnore]
        public uint EnrolledFingerprints { get { return enrolled_fingerprints; } }

        [XmlArray]
        public TADevice.Fingerprint[] Fingerprints
        {
            get { return fingerprints; }
            set
            {
                fingerprints = value;
            }
        }

        public string Passcode
        {
            get
            {
                // A missing passcode is shown as "-1".
                if (passcode != null)
                    return passcode;
                else
                    return "-1";
            }
        }

				public Shift shift;

        /// <summary>
        /// DayOfWeek is used as the index, so LateAfter must have one entry for each weekday, with
        /// Sunday at 0.
        /// </summary>
        public bool WorksToday { get { return shift != null && shift.LateAfter[(int)DateTime.Now.DayOfWeek] != null; } }

        //------------------------- Miscelaneous helpers ---------------------
        public void Update(AnvizUser e)
        {
            // An instance with a different id is left untouched, without any error.
            if (e.id != id)//Cannot update if it's not the same employee
                return;

            passcode = e.passcode;
            card_id_length = e.card_id_length;
            card_code = e.card_code;
            short_name = e.short_name;
            department = e.department;
            group = e.group;
            attendance_mode = e.attendance_mode;
            enrolled_fingerprints = e.enrolled_fingerprints;
            is_admin = e.is_admin;

            // Device reads carry no fingerprint templates, so an empty set must not overwrite the
            // ones already held.
            if (e.fingerprints != null && e.fingerprints.Length > 0)//No, fingerprints are not included when we get the info
                this.fingerprints = e.fingerprints;
        }

        public override bool Equals(object obj)
        {
            AnvizUser emp = obj as AnvizUser;
            // Equality compares only id, group, card and name, and GetHashCode is not overridden,
            // so these objects cannot be used reliably as dictionary keys.
            return emp != null && this.id == emp.id && this.group == emp.group && this.card_code == emp.card_code && this.short_name == emp.short_name;
        }

        public override string ToString()
        {
            if (short_name != null && short_name.Length > 0)
                return string.Format("{0}: {1}", id, short_name);
            else
                return id.ToString();
        }
    }
}
