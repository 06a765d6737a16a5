using System;

namespace RG.BioAcceso
{
    /// <summary>
    /// Hour and minute of a day. A mutable value type, so a field of this type can be changed in
    /// place (AccessAllowedFrom.Hour = 8). Its text form is "HH:mm".
    /// </summary>
    public struct Time
    {
        public int Hour;
        public int Minutes;

        public Time(int hour, int minutes)
        {
            Hour = hour;
            Minutes = minutes;
        }

        /// <summary>
        /// The int is a count of minutes since midnight, as the SOAP SetTimeZone sends it:
        /// 510 is 08:30.
        /// </summary>
        public Time(int minutes_of_day) : this(minutes_of_day / 60, minutes_of_day % 60)
        {
        }

        public Time(DateTime datetime) : this(datetime.Hour, datetime.Minute)
        {
        }

        public Time(string hh_mm)
        {
            string[] parts = hh_mm.Split(':');
            Hour = int.Parse(parts[0]);
            Minutes = int.Parse(parts[1]);
        }

        private int MinutesOfDay { get { return Hour * 60 + Minutes; } }

        public static bool operator ==(Time a, Time b) { return a.MinutesOfDay == b.MinutesOfDay; }
        public static bool operator !=(Time a, Time b) { return a.MinutesOfDay != b.MinutesOfDay; }
        public static bool operator <(Time a, Time b) { return a.MinutesOfDay < b.MinutesOfDay; }
        public static bool operator >(Time a, Time b) { return a.MinutesOfDay > b.MinutesOfDay; }
        public static bool operator <=(Time a, Time b) { return a.MinutesOfDay <= b.MinutesOfDay; }
        public static bool operator >=(Time a, Time b) { return a.MinutesOfDay >= b.MinutesOfDay; }

        public override bool Equals(object obj)
        {
            return obj is Time && (Time)obj == this;
        }

        public override int GetHashCode()
        {
            return MinutesOfDay;
        }

        public override string ToString()
        {
            return String.Format("{0:00}:{1:00}", Hour, Minutes);
        }
    }
}
