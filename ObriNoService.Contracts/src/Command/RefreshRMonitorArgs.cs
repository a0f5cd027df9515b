/*
 * Takes no inputs and gets back only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RefreshRMonitorArgs : CommandArgsBase<RefreshRMonitorArgs.Response>
    {
        public static readonly string Command = "REFSHRMON";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
