using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update a session
    /// </summary>
    public class UpdateSessionArgs : CommandArgsBase<UpdateSessionArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateSession command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDSES";

        /// <summary>
        /// Session Id for the session being updated
        /// </summary>
        public int SessionId { get; set; }

        /// <summary>
        /// The name of the session being updated
        /// </summary>
        public string SessionName { get; set; }

        /// <summary>
        /// The session start time
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The session duration as a string
        /// </summary>
        public string Duration { get; set; }

        /// <summary>
        /// The track id for where this race will take place
        /// </summary>
        public int TrackId { get; set; }

        /// <summary>
        /// The race format, such as Qualifying, Race or Timed Run
        /// </summary>
        public int SessionTypeId { get; set; }

        /// <summary>
        /// The scheme/s that will allocate points to drivers based on performance
        /// </summary>
        public int[] PointSchemeIds { get; set; }

        /// <summary>
        /// The number of grid reports to automatically print
        /// </summary>
        public short NumGridsToPrint { get; set; }

        /// <summary>
        /// The number of session results to automatically print
        /// </summary>
        public short NumResultsToPrint { get; set; }

        /// <summary>
        /// The number of 'Welcome' reports to print
        /// </summary>
        public short NumCompetitorResultsToPrint { get; set; }

        /// <summary>
        /// The round in the championship the race takes place in
        /// </summary>
        public short? ChampRound { get; set; }

        /// <summary>
        /// The points scheme/s that will allocate points to drivers based on their championship status
        /// </summary>
        public int[] ChampPointSchemeIds { get; set; }

        /// <summary>
        /// Split points by class when calculating heat/session points
        /// </summary>
        public bool SplitHeatPointsByClass { get; set; }

        /// <summary>
        /// Split points by class when calculating championship points
        /// </summary>
        public bool SplitChampPointsByClass { get; set; }

        /// <summary>
        /// The groups that this session takes place in e.g. Premier,Heat1,Heat1
        /// </summary>
        public int[] GroupIds { get; set; }

        /// <summary>
        /// Whether results are published or not
        /// </summary>
        public bool PublishResults { get; set; }

        /// <summary>
        /// What type of grid the session uses
        /// </summary>
        public SessionGridTypeInfo GridTypeInfo { get; set; }

        /// <summary>
        /// Whether order will be created separated by class using grid type
        /// </summary>
        public bool SplitGridByClass { get; set; }

        /// <summary>
        /// Whether order will be created separated by sub-class using grid type
        /// </summary>
        public bool SplitGridBySubClass { get; set; }

        /// <summary>
        /// Whether all participants are expected to be entered and assigned to a group
        /// </summary>
        public bool? ExpectAllInGroups { get; set; }

        /// <summary>
        /// Whether to auto assign transponders to the correct competitor when entering
        /// transponders in the transponder window if the competitor hasn't checked in.
        /// </summary>
        public bool? AutoAssignTx { get; set; }

        /// <summary>
        /// The merge id if applicable.
        /// </summary>
        public int MergeId { get; set; }

        /// <summary>
        /// Qualification groups are lettered using alphabet: A,B,C
        /// </summary>
        public string[] QualifyingGroups { get; set; }

        /// <summary>
        /// Used for endurance races, setting a value here will tell results to provide
        /// intermediate reports of times after this period has elapsed.
        /// </summary>
        public short IntermediateResultInterval { get; set; }

        /// <summary>
        /// Used for determining what order starting grid will use.
        /// </summary>
        public ChampionshipSessionType ChampionshipSessionType { get; set; }

        /// <summary>
        /// If this session uses a qualifying grid output, determines the lap that qualifying
        /// times are calculated from.
        /// </summary>
        public int FirstTimedLapNumber { get; set; }

        /// <summary>
        /// ID of session to use starting order from, session must be part of the merge.
        /// </summary>
        public int? SyncGridsWithSessionId { get; set; }

        /// <summary>
        /// ID of session to use kart assignments from, session must be part of the same merge.
        /// </summary>
        public int? SyncKartAssignmentsWithSessionId { get; set; }

        /// <summary>
        /// Whether to hide drivers in a class that don't have a class setting on their transponder.
        /// </summary>
        public bool HideUnknownTxpOnResult { get; set; }

        /// <summary>
        /// If session is published as a leaderboard, whether to publish results as separate classes.
        /// </summary>
        public bool SeparateResultByClass { get; set; }

        /// <summary>
        /// Number of laps to be count for average lap time - good for kartcross
        /// </summary>
        public int? NumberOfLapsToCountForAverageLapTime { get; set; }

        /// <summary>
        /// If a tie breaker needs to be performed identify the session to use
        /// </summary>
        public int? ResultTiebreak1Id { get; set; }

        /// <summary>
        /// If a tie breaker needs to be performed identify the session to use
        /// </summary>
        public int? ResultTiebreak2Id { get; set; }

        /// <summary>
        /// If a tie breaker needs to be performed identify the session to use
        /// </summary>
        public int? ResultTiebreak3Id { get; set; }

        /// <summary>
        /// The response to acknowledge the successful output of an UpdateSession command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateSession command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
