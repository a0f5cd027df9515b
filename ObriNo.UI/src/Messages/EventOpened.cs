namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Tells that an event was opened.
    /// </summary>
    public class EventOpened
    {
        public int EventId { get; set; }
    }
}
