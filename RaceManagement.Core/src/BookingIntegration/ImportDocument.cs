namespace RaceManagement.Core.BookingIntegration
{
    /// <summary>
    /// An event's bookings as read from a booking system, which template settings are initialised
    /// from.
    /// </summary>
    public class ImportDocument
    {
    }
}
