/*
 * Sets start times for several sessions of one event, with a flag to reset race numbers. Each
 * SessionStartTimeInfo pairs a session id with a DateTime.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class SetSessionStartTimesArgs : CommandArgsBase<SetSessionStartTimesArgs.Response>
    {
        public int EventId { get; set; }
        public SessionStartTimeInfo[] StartTimes { get; set; }
        public bool ResetRaceNumbers { get; set; }

        public static readonly string Command = "SETSSTATMS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetSessionStartTimesArgs.Command;
                }
            }

            public int KartId { get; set; }

            public Response()
            {

            }
        }
    }

    public class SessionStartTimeInfo
    {
        public int SessionId { get; set; }
        /// <summary>
        /// A DateTime carries no time zone beyond its Kind, so sender and receiver must agree on
        /// what the value means.
        /// </summary>
        public DateTime StartTime { get; set; }
    }

}
