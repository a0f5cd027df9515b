namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Asks the events module to open an event.
    /// </summary>
    public class OpenEvent
    {
        public int EventId { get; set; }
    }
}
