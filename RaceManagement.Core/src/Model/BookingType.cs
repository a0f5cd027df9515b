namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Who an arrive-and-drive booking was made for.
    /// </summary>
    public enum BookingType
    {
        None,
        Competitor
    }
}
