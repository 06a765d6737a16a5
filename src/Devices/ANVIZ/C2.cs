/*
 * Sets the C2 model's fixed values for the shared ANVIZ fingerprint driver: the name given to the
 * base constructor, default attendance mode and group, two fingerprints per user and no special
 * state.
 */
namespace RG.BioAcceso.Devices.ANVIZ
{
    public class C2 : AnvizFPDevice
    {
        public override byte DefaultAttendanceMode
        {
            get { return 2; }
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

        public C2() : base("C2")
        {
        }
    }
}
