using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Data.OleDb;

using RG.BioAcceso.Devices;

namespace RG.BioAcceso
{
    /// <summary>
    /// List of records kept in date order, with no duplicates. A duplicate has the same employee,
    /// time and device.
    /// </summary>
    public class TARecordCollection : List<TARecord>
    {
        static BioDeviceRecordComparer comparer;

        public TARecordCollection()
        {
            if (comparer == null)
                comparer = new BioDeviceRecordComparer();
        }

        /// <summary>
        /// Linear scan that hides List.Contains and uses the same identity as Add.
        /// </summary>
        public bool Contains(TARecord record)
        {
            foreach (TARecord rec in this)
            {
                if (rec.EmployeeID == record.EmployeeID && rec.DateTime == record.DateTime && rec.DeviceID == record.DeviceID)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Add a record into the collection in its appropriate place into a list sorted by date and time
        /// </summary>
        /// <param name="record"></param>
        public new void Add(TARecord record)
        {
            // Walks to the first record later than the new one, so adding costs O(n). Equal times
            // with a different employee or device are put after the existing records.
            for (int i = 0; i < Count; i++)
            {
                if (record.DateTime <= this[i].DateTime)
                {
                    if (record.DateTime == this[i].DateTime && record.EmployeeID == this[i].EmployeeID && record.DeviceID == this[i].DeviceID)
                        return; // record already exists
                    else if (record.DateTime < this[i].DateTime)
                    {
                        Insert(i, record);
                        return;
                    }
                }
            }
            // if here, the collection is empty or the record should be appended at the end of the collection
            base.Add(record);
        }

        public void Add(IList<TARecord> records)
        {
            foreach(TARecord rec in records)
                this.Add(rec);
        }
    }
}
