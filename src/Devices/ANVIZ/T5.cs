/*
 * ANVIZ device model T5. New users created through AnvizUser's generic-employee constructor
 * receive its default attendance mode and group, and each user holds two fingerprints; the
 * constructors label the device "T5" and then fill its settings.
 */
namespace RG.BioAcceso.Devices.ANVIZ
{
    public class T5 : AnvizFPDevice
    {
        public override byte DefaultAttendanceMode
        {
            get { return 2; }
        }

        public override byte DefaultGroup
        {
            // Group 1 matches what AnvizUser.AccessAllowed writes for an allowed user, and group 0
            // marks a denied one.
            get { return 1; }
        }

        public override bool HasSpecialState
        {
            get { return false; }
        }

        public override int FingerprintsPerUser
        {
            get { return 2; }
        }

        public T5() : base("T5") { }

        /// <summary>
        /// Chaining to this() runs base("T5") before the ID and IP are written to settings.
        /// </summary>
        public T5(uint id, string ip) : this()
        {
            settings.ID = id;
            settings.IP = ip;
        }

        public T5(uint id, string ip, string name) : this()
        {
            settings.ID = id;
            settings.IP = ip;
            settings.Name = name;
        }
    }
}
