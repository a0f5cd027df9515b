namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Accepts a pending track record, identified by session and race competitor.
    /// </summary>
    public class AcceptTrackRecordArgs : CommandArgsBase<AcceptTrackRecordArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public static readonly string Command = "ACPTTRKRCD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
