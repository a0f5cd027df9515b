/*
 * Holds the fields for the session command, whose reply returns NewSessionId. The request ties the
 * session to an event, a track and a session type by id. It also takes several id arrays for point
 * schemes, groups and qualifying groups, print counts stored as short, and optional links to other
 * sessions through nullable ids. Response.CommandId reads the outer Command field, so the reply
 * always reports the same code as the request.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class AddSessionArgs : CommandArgsBase<AddSessionArgs.Response>
    {
        public static readonly string Command = "ADDSES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddSessionArgs.Command;
            public int NewSessionId { get; set; }
        }

        public int EventId { get; set; }
        public string SessionName { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Unlike StartTime, this is held as text, so its format is decided wherever it is parsed.
        /// </summary>
        public string Duration { get; set; }
        public int TrackId { get; set; }
        public int SessionTypeId { get; set; }
        public int[] PointSchemeIds { get; set; }
        /// <summary>
        /// These print counts are short, so each is limited to 32767.
        /// </summary>
        public short NumGridsToPrint { get; set; }
        public short NumResultsToPrint { get; set; }
        public short NumCompetitorResultsToPrint { get; set; }
        public short IntermediateResultInterval { get; set; }
        /// <summary>
        /// This is nullable, so an unset round stays distinct from round 0.
        /// </summary>
        public short? ChampRound { get; set; }
        public int[] ChampPointSchemeIds { get; set; }
        public bool SplitHeatPointsByClass { get; set; }
        public bool SplitChampPointsByClass { get; set; }
        public int[] GroupIds { get; set; }
        public bool PublishResults { get; set; }
        public Dto.SessionGridTypeInfo GridTypeInfo { get; set; }
        public bool SplitGridByClass { get; set; }
        public bool SplitGridBySubClass { get; set; }
        /// <summary>
        /// This is nullable, so there are three states (true, false or unset) instead of a default
        /// of false.
        /// </summary>
        public bool? ExpectAllInGroups { get; set; }
        public bool? AutoAssignTx { get; set; }
        /// <summary>
        /// This is a plain int, so an unset merge is sent as 0.
        /// </summary>
        public int MergeId { get; set; }
        public string[] QualifyingGroups { get; set; }
        public ObriNo.Core.Enums.ChampionshipSessionType ChampionshipSessionType { get; set; }
        public int FirstTimedLapNumber { get; set; }
        /// <summary>
        /// This is nullable, so an unset value and session id 0 stay distinct.
        /// </summary>
        public int? SyncGridsWithSessionId { get; set; }
        public int? SyncKartAssignmentsWithSessionId { get; set; }
        public bool HideUnknownTxpOnResult { get; set; }
        public bool SeparateResultByClass { get; set; }
        public int? NumberOfLapsToCountForAverageLapTime { get; set; }
        /// <summary>
        /// There are three tiebreak ids, numbered 1 to 3, and any of them may be left null.
        /// </summary>
        public int? ResultTiebreak1Id { get; set; }
        public int? ResultTiebreak2Id { get; set; }
        public int? ResultTiebreak3Id { get; set; }
    }
}
