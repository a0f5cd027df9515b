namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Booking system a promoter imports events from, or an event was booked through. None means
    /// not set.
    /// </summary>
    public enum EventSource
    {
        None = 0,
        JALNOTIA = 1,
        AMS = 2,
        PrivenexStandardApi = 3,
        MicroTiming200 = 4,
        BookNow = 5,
        MotorsportEvot = 6,
        WebCampSite = 7,
        CompetitorBookingApp = 8,
        ChampionshipBookingApp = 9,
        Bri = 10,
        Forms = 11,
        MotorsportsHub = 12,
        ESP = 13,
        EzCAMS = 14
    }
}
