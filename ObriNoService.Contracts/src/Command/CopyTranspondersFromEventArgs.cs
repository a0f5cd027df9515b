namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Copies transponders from one event to another, limited to the listed championships.
    /// </summary>
    public class CopyTranspondersFromEventArgs : CommandArgsBase<CopyTranspondersFromEventArgs.Response>
    {
        public static readonly string Command = "COPTXPSFRMEVT";
        
        public int OriginalEventId { get; set; }
        public int TargetEventId { get; set; }
        public int[] ChampionshipIds { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
