/*
 * Records that a circuit safety check was done and by whom. The Response carries only the echoed
 * command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RecordCircuitSafetyCheckArgs : CommandArgsBase<RecordCircuitSafetyCheckArgs.Response>
    {
        public string CheckedBy { get; set; }
        public static readonly string Command = "RCDCIRCHK";     //Record Circuit Check

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
