/*
 * Rolls a session back to a given lap number. The Mode value chooses how the rollback is applied,
 * and the reply carries only the command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class RollbackToLapArgs : CommandArgsBase<RollbackToLapArgs.Response>
    {
        public int SessionId { get; set; }
        public RollbackModeInfo Mode { get; set; }

        public int LapNumberToRollBackTo { get; set; }

        public static readonly string Command = "ROLBKTOLAP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
