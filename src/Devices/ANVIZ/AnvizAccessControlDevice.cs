/*
 * Extends the Anviz fingerprint device with door control: relay activation time, door alarm delay,
 * a restricted-access flag, a door open/closed status and a remote open command. Both delay
 * setters send the value to the device before caching it, so a call that throws leaves the cached
 * value unchanged.
 */
using System.IO.Ports;
using System.Xml.Serialization;

namespace RG.BioAcceso.Devices.ANVIZ
{
	public abstract class AnvizAccessControlDevice : AnvizFPDevice
    {
		protected bool door_warning;
		protected bool enable_employees_access_auto_check;

        [ConfigurableProperty("Duracion de activacion del relé de puerta", 11)]
		[XmlIgnore]
		public int LockDelay
		{
			get 
			{
				return lock_delay;
			}
			set
			{
				// The device call is skipped when the value is unchanged. The cached copy is cast
				// to byte, so 300 would be stored as 44.
				if (value != lock_delay)
				{
					this.SetLockDelay(value);
					this.lock_delay = (byte)value;					
				}		
			}
		}

        [ConfigurableProperty("Habilitar control de acceso", 12)]
		public bool EnableRestrictedAccess
		{
			get
			{
				return this.enable_employees_access_auto_check;
			}
			set
			{
				this.enable_employees_access_auto_check = value;
			}
		}

        [ConfigurableProperty("Delay Alarma de Puerta: ", 50, 0, 250)]
		[XmlIgnore]
		public int DoorAlarmDelay
		{
			get
			{
				return door_alarm_delay;
			}
			set
			{
				SetDoorAlarmDelay((byte)value);
				door_alarm_delay = (byte)value;				
			}
		}


        [ConfigurableProperty("Estado de la Puerta", 60)]
        public string DoorStatus
        {
            get
            {
                if (door_warning) { return "Abierta"; } else { return "Cerrada"; }
            }
        }

        public void GetSpecialState()
        {
            Send(0x2F, 19, 19);

            // A value of 1 in byte 9 of in_buffer after Send means the door is open. The
            // DoorStatus notification is raised only when that state flips.
            bool warning = (in_buffer[9] == 1);

            if (warning != door_warning)
            {
                door_warning = warning;
                NotifyPropertyChanged("DoorStatus");
            }
        }

		public bool OpenDoor()
		{
			Send(0x5E, 11, 11);
			return true;
		}

		public AnvizAccessControlDevice()
            : base("Dispositivo para Control de Acceso")
        { 
        }

        public AnvizAccessControlDevice(string name)
            : base(name)
        {
        }

        
	}
}
