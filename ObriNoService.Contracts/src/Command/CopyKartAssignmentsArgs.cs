/*
 * Request naming a target SessionId and a FromSessionId, with a UseTransponderMap flag that is
 * false unless set; Response adds no fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class CopyKartAssignmentsArgs : CommandArgsBase<CopyKartAssignmentsArgs.Response>
    {
        public static readonly string Command = "CPYKRTASMTS";

        public int SessionId { get; set; }
        public int FromSessionId { get; set; }
        public bool UseTransponderMap { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
