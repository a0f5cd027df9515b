namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Puts an event competitor in the queue for a booked session.
    /// </summary>
    public class AddCompetitorToQueueArgs : CommandArgsBase<AddCompetitorToQueueArgs.Response>
    {
        public static readonly string Command = "ADDCMPQ";

        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        public int BookedSessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
