/*
 * Keeps seven failure flags for device operations in one uint, one bit each from 0x1 to 0x40.
 * Every property tests its bit with AND, sets it with OR and clears it with AND-NOT, so changing
 * one flag leaves the others as they were. Clear resets them all at once. A new instance starts
 * with every flag false because status_code defaults to 0.
 */
namespace RG.BioAcceso.Devices
{
    public class TADeviceStatus
    {
        /// <summary>
        /// Each mask is a distinct power of two, so no two flags share a bit, and bits above 0x40
        /// are never set.
        /// </summary>
        const uint CONNECTION_FAILS_MASK = 0x1;
        const uint GET_DEVICE_INFO_FAILS_MASK = 0x2;
        const uint MEASURE_TIME_DEVIATION_FAILS_MASK = 0x4;
        const uint SYNC_TIME_FAILS_MASK = 0x8;
        const uint FETCH_ALL_RECORDS_FAILS_MASK = 0x10;
        const uint FETCH_NEW_RECORDS_FAILS_MASK = 0x20;
        const uint CLEAR_RECORDS_FAILS_MASK = 0x40;

        /// <summary>
        /// The only state; all seven properties read and write bits of it.
        /// </summary>
        uint status_code;

        /// <summary>
        /// Example: with status_code 0x05, ConnectionFails and MeasureTimeDeviationFails read true.
        /// Setting ConnectionFails to false computes 0x05 &amp; ~0x01, which leaves 0x04.
        /// </summary>
        public bool ConnectionFails
        {
            get { return (status_code & CONNECTION_FAILS_MASK) != 0; }
            set 
            {
                if (value) { status_code |= CONNECTION_FAILS_MASK; }
                else { status_code &= ~CONNECTION_FAILS_MASK; }
            }
        }

        public bool GetDeviceInfoFails
        {
            get { return (status_code & GET_DEVICE_INFO_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= GET_DEVICE_INFO_FAILS_MASK; }
                else { status_code &= ~GET_DEVICE_INFO_FAILS_MASK; }
            }
        }

        public bool MeasureTimeDeviationFails
        {
            get { return (status_code & MEASURE_TIME_DEVIATION_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= MEASURE_TIME_DEVIATION_FAILS_MASK; }
                else { status_code &= ~MEASURE_TIME_DEVIATION_FAILS_MASK; }
            }
        }

        public bool SyncTimeFails
        {
            get { return (status_code & SYNC_TIME_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= SYNC_TIME_FAILS_MASK; }
                else { status_code &= ~SYNC_TIME_FAILS_MASK; }
            }
        }

        public bool FetchAllRecordsFails
        {
            get { return (status_code & FETCH_ALL_RECORDS_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= FETCH_ALL_RECORDS_FAILS_MASK; }
                else { status_code &= ~FETCH_ALL_RECORDS_FAILS_MASK; }
            }
        }

        public bool FetchNewRecordsFails
        {
            get { return (status_code & FETCH_NEW_RECORDS_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= FETCH_NEW_RECORDS_FAILS_MASK; }
                else { status_code &= ~FETCH_NEW_RECORDS_FAILS_MASK; }
            }
        }

        public bool ClearRecordsFails
        {
            get { return (status_code & CLEAR_RECORDS_FAILS_MASK) != 0; }
            set
            {
                if (value) { status_code |= CLEAR_RECORDS_FAILS_MASK; }
                else { status_code &= ~CLEAR_RECORDS_FAILS_MASK; }
            }
        }

        /// <summary>
        /// Has the same effect as setting all seven properties to false.
        /// </summary>
        public void Clear()
        {
            status_code = 0x00;
        }
    }
}
