namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds existing event competitors, by their event competitor ids, to one session.
    /// </summary>
    public class AddCompetitorsToSessionArgs : CommandArgsBase<AddCompetitorsToSessionArgs.Response>
    {
        public static readonly string Command = "ADDCMPSSES";

        public int EventId { get; set; }
        public int SessionId { get; set; }
        public int[] EventCompetitorIds { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
