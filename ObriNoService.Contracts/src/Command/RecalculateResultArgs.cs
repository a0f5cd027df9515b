/*
 * Recalculates one session's result. The Amended flag travels with the request, and the reply
 * returns the recalculated confirmed result rows.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class RecalculateResultArgs : CommandArgsBase<RecalculateResultArgs.Response>
    {
        public int SessionId { get; set; }
        public bool Amended { get; set; }

        public static readonly string Command = "RECALCRES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public ConfirmedResultInfo[] Result { get; set; }
        }
    }
}
