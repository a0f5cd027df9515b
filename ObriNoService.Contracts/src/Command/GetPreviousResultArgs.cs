/*
 * Asks for an earlier confirmed result and gets back which session it belongs to, its name and
 * start time, the result rows, and a MaxPrecision value.
 */
using System;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPreviousResultArgs : CommandArgsBase<GetPreviousResultArgs.Response>
    {
        /// <summary>
        /// Nullable, so a caller can leave the event unset, whereas the reply's EventId is a plain
        /// int and carries a value.
        /// </summary>
        public int? EventId { get; set; }
        public static readonly string Command = "GETPRVRES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int EventId { get; set; }
            public int SessionId { get; set; }
            public string SessionName { get; set; }
            public DateTime? StartTime { get; set; }
            public ConfirmedResultInfo[] Result { get; set; }
            public int MaxPrecision { get; set; }
        }
    }
}
