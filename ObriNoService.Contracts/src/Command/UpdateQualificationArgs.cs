namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Change details about a raceCompetitor's qualification for a session
    /// </summary>
    public class UpdateQualificationArgs : CommandArgsBase<UpdateQualificationArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateQualification command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDQUAL";

        /// <summary>
        /// The integer ID of the raceCompetitor who will be receiving the qualification.
        /// </summary>
        public int RaceCompetitorId { get; set; }

        /// <summary>
        /// The string value of their qualification like B or A.
        /// </summary>
        public string Qualification { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateQualification command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateQualification command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
