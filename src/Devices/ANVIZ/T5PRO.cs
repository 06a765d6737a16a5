/*
 * Defines the T5PRO door-control model with attendance mode 2, group 1, one fingerprint per user
 * and special-state support. VF30 inherits all of this and changes only the attendance mode, to 0.
 */
namespace RG.BioAcceso.Devices.ANVIZ
{
    public class T5PRO : AnvizAccessControlDevice
    {
        public override byte DefaultAttendanceMode
        {
            get { return 2; }
        }

        public override byte DefaultGroup
        {
	        get { return 1; }
        }

        public override bool HasSpecialState
        {
            get { return true; }
        }
        
        public override int FingerprintsPerUser
        {
            get { return 1; }
        }

        public T5PRO()
            : base("T5PRO")
        {
        }
    }

	public class VF30 : T5PRO
	{
	    public override byte DefaultAttendanceMode
		{
			get { return 0; }
		}

        public VF30():base()
        {
        }

        /// <summary>
        /// Takes the id before the IP, and sets settings.Name to VF30 after the base chain has been
        /// given the T5PRO name.
        /// </summary>
        public VF30(uint id, string ip_address):base()
        {
            this.settings.ID = id;
            this.settings.IP = ip_address;
            this.settings.Name = "VF30";
        }
	}

}
