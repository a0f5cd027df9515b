/*
 * Sends only a SessionId to the all-finished command. The reply carries nothing beyond what
 * CommandResponseBase supplies.
 */
namespace ObriNoService.Contracts.Command
{
    public class AllCompetitorsFinishedArgs : CommandArgsBase<AllCompetitorsFinishedArgs.Response>
    {
        public static readonly string Command = "ALLFIN";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AllCompetitorsFinishedArgs.Command;
        }

        public int SessionId { get; set; }
    }
}
