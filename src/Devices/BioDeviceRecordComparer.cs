using System.Collections.Generic;

namespace RG.BioAcceso.Devices
{
    /// <summary>
    /// Orders records as TARecordCollection keeps them: by date and time, then employee, then device.
    /// </summary>
    public class BioDeviceRecordComparer : IComparer<TARecord>
    {
        public int Compare(TARecord x, TARecord y)
        {
            int c = x.DateTime.CompareTo(y.DateTime);
            if (c == 0)
                c = x.EmployeeID.CompareTo(y.EmployeeID);
            if (c == 0)
                c = x.DeviceID.CompareTo(y.DeviceID);
            return c;
        }
    }
}
