namespace RG.BioAcceso
{
    /// <summary>
    /// Days of the week on which an AccessTimeTable allows access.
    /// </summary>
    public struct AccessAllowedDays
    {
        public bool Mondays;
        public bool Tuesdays;
        public bool Wednesdays;
        public bool Thursdays;
        public bool Fridays;
        public bool Saturdays;
        public bool Sundays;
    }
}
