namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the time that an agent (transponder) was active within the session.
    /// </summary>
    public class UpdateRunDurationArgs : CommandArgsBase<UpdateRunDurationArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateRunDuration command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDRUNDUR";

        /// <summary>
        /// Session ID of the session this update belongs to
        /// </summary>
        public int SessionId { get; set; }

        /// <summary>
        /// The integer ID of the race competitor who is to be updated
        /// </summary>
        public int RaceCompetitorId { get; set; }

        /// <summary>
        /// Length of time that the agent belonging to the competitor was active with the scorer or 0. If equal to 0 this
        /// will be interpreted as setting it to null. Active means that the agent was valid at the time and was participating
        /// within the session. The value of the sessions start time is 0.
        /// </summary>
        public string Duration { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdateRunDuration command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateRunDuration command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
