/*
 * Request naming a source and a target session within one event; Response carries only the base
 * success, error and timing fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class CopyCompetitorsFromSessionArgs : CommandArgsBase<CopyCompetitorsFromSessionArgs.Response>
    {
        public static readonly string Command = "CPYSESCMPS";

        public int EventId { get; set; }
        public int SourceSessionId { get; set; }
        public int TargetSessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
