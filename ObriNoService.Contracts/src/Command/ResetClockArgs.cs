/*
 * Resets the clock for one session by SessionId. The reply holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class ResetClockArgs : CommandArgsBase<ResetClockArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "RESCLOCK";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
