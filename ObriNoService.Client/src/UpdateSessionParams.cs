/*
 * Carries a session's editable settings as plain settable properties, with no logic, defaults or
 * validation of its own. Value-typed members start at zero or false and arrays at null unless set,
 * while the nullable members, such as ChampRound, the sync session ids and the tiebreak ids, can
 * also hold null.
 */
using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Client
{
    public class UpdateSessionParams
    {
        public string SessionName { get; set; }
        public DateTime ScheduledStartTime { get; set; }
        /// <summary>
        /// Duration is held as a string, so this type does not check its format.
        /// </summary>
        public string Duration { get; set; }
        public int TrackId { get; set; }
        public int SessionTypeId { get; set; }
        public int[] PointSchemeIds { get; set; }
        public short GridsToPrint { get; set; }
        public short ResultsToPrint { get; set; }
        public short CompetitorResultsToPrint { get; set; }
        public short IntermediateResultInterval { get; set; }
        public short? ChampRound { get; set; }
        public int[] ChampPointSchemeIds { get; set; }
        public bool SplitHeatPointsByClass { get; set; }
        public bool SplitChampPointsByClass { get; set; }
        public int[] GroupIds { get; set; }
        public bool PublishResults { get; set; }
        public SessionGridTypeInfo GridTypeInfo { get; set; }
        public bool SplitGridByClass { get; set; }
        public bool SplitGridBySubClass { get; set; }
        public bool? ExpectAllInGroups { get; set; }
        public bool? AutoAssignTx { get; set; }
        public int MergeId { get; set; }
        public string[] QualifyingGroups { get; set; }
        public ChampionshipSessionType ChampionshipSessionType { get; set; }
        public int FirstTimedLapNumber { get; set; }
        /// <summary>
        /// Both sync ids are nullable, so null is distinct from 0 here, unlike MergeId, which
        /// always holds a number.
        /// </summary>
        public int? SyncGridsWithSessionId { get; set; }
        public int? SyncKartAssignmentsWithSessionId { get; set; }
        public bool HideUnknownTxpOnResult { get; set; }
        public bool SeparateResultByClass { get; set; }
        public int? NumberOfLapsToCountForAverageLapTime { get; set; }
        public int? ResultTiebreak1Id { get; set; }
        public int? ResultTiebreak2Id { get; set; }
        public int? ResultTiebreak3Id { get; set; }
    }
}
