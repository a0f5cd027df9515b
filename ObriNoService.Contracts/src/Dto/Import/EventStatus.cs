namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// State of a booked or manually created event in the event list.
    /// </summary>
    public enum EventStatus
    {
        None,
        New,
        Created,
        Imported,
        Active,
        Live,
        Ended
    }
}
