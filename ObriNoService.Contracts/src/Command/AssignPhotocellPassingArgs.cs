/*
 * Request linking one auxiliary input record, by its long AuxInputId, to a race competitor in a
 * session; Response adds nothing beyond the base fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class AssignPhotocellPassingArgs : CommandArgsBase<AssignPhotocellPassingArgs.Response>
    {
        public static readonly string Command = "ASGNPCEL";

        public int SessionId { get; set; }
        public long AuxInputId { get; set; }
        public int RaceCompetitorId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
