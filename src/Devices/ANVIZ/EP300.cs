/*
 * Sets fixed EP300 defaults: attendance mode 6, group 1, two fingerprints per user and no special
 * state. TC550 inherits these and restates group 1.
 */
namespace RG.BioAcceso.Devices.ANVIZ
{
	public class EP300 : AnvizFPDevice
	{
		public override byte DefaultAttendanceMode
		{
			get { return 6; }
		}

		public override byte DefaultGroup
		{
			get { return 1; }
		}

		public override int FingerprintsPerUser
		{
			get { return 2; }
		}
		
		public override bool HasSpecialState
		{
			get { return false; }
		}

        public EP300() : base("EP300")
        {
        }

        /// <summary>
        /// IP and ID are set only after the base constructor runs, and the name stays EP300.
        /// </summary>
        public EP300(string ip, uint id) : base("EP300")
		{
		    settings.IP = ip;
            settings.ID = id;
		}
	}

    public class TC550 : EP300
    {
        public override byte DefaultGroup
        {
            get { return 1; }
        }
    }
}
