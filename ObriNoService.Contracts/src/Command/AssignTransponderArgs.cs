/*
 * Request tying a transponder number to an event competitor within a session, plus the
 * UseForRestOfevent flag, which is false when unset; Response adds no fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class AssignTransponderArgs : CommandArgsBase<AssignTransponderArgs.Response>
    {
        public static readonly string Command = "ASGNTX";

        public int SessionId { get; set; }
        public int Transponder { get; set; }
        public int EventCompetitorId { get; set; }
        public bool UseForRestOfevent { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
