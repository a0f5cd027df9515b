namespace RaceManagement.Core.BookingIntegration
{
    /// <summary>
    /// Carries an event import through the steps of the import wizard; each step view model holds
    /// the one shared instance.
    /// </summary>
    public class EventImporter
    {
    }
}
