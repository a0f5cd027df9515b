/*
 * Pauses a session's timer, optionally supplying a race time. The reply reports the resulting
 * session time as a TimeSpan.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class PauseTimerArgs : CommandArgsBase<PauseTimerArgs.Response>
    {
        public int SessionId { get; set; }
        /// <summary>
        /// Nullable, so the pause request can be sent without a race time.
        /// </summary>
        public TimeSpan? RaceTime { get; set; }
        public static readonly string Command = "PAUTMR";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TimeSpan SessionTime { get; set; }
        }
    }
}
