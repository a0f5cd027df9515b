/*
 * Describes one session inside a template: its type, duration, competitor grouping, grid, points
 * schemes, printed copy counts, sequencing and day or time offsets, links to other sessions' grids
 * and kart assignments, and up to three result tiebreak ids.
 */
using ObriNo.Core.Enums;
using System;

namespace ObriNoService.Contracts.Dto.Template
{
    public class SessionTemplateInfo
    {
        /// <summary>
        /// Starts both points scheme lists and MergeGroups as empty arrays, so a fresh instance
        /// never exposes them as null; Grid is not set here and stays null until assigned, and a
        /// setter can still put null into the arrays.
        /// </summary>
        public SessionTemplateInfo()
        {
            // Array.Empty returns one shared zero-length array, and sharing it is harmless because
            // a zero-length array holds nothing to change.
            PointsSchemeIds = Array.Empty<int>();
            ChampPointsSchemeIds = Array.Empty<int>();
            MergeGroups = Array.Empty<string>();
        }
        public string Name { get; set; }

        public int SessionTypeId { get; set; }

        /// <summary>
        /// Duration is text, not a TimeSpan, unlike StartTimeOffset below.
        /// </summary>
        public string Duration { get; set; }

        public bool AllCompetitors { get; set; }

        public bool AutoAssignTx { get; set; }

        public string Group { get; set; }

        public SessionTemplateGrid Grid { get; set; }

        public int[] PointsSchemeIds { get; set; }

        public int[] ChampPointsSchemeIds { get; set; }

        public int ResultCopies { get; set; }

        public int GridCopies { get; set; }

        public int CompetitorResultCopies { get; set; }

        public string Repecharge { get; set; }

        public int Promote { get; set; }

        public double? AutoQualifiers { get; set; }

        public int? Skip { get; set; }

        public string GridKey { get; set; }

        public string[] MergeGroups { get; set; }

        public double? Sequence { get; set; }

        public bool SplitPointsByClass { get; set; }

        public bool SplitGridPointsByClass { get; set; }

        public bool SeparateResultsByClass { get; set; }

        public string CompetitorGroupCode { get; set; }

        public int? CompetitorGroupIndex { get; set; }

        public int? MinGroups { get; set; }

        public ChampionshipSessionType? ChampSessionTypeId { get; set; }

        public int? HeatGridNumber { get; set; }

        public TimeSpan? StartTimeOffset { get; set; }

        public int? StartDayOffset { get; set; }

        public string SyncGridsWithSession { get; set; }

        public string SyncKartAssignmentsWithSession { get; set; }

        public int? TrackId { get; set; }

        public int? MinCompetitorsThreshold { get; set; }

        public bool HideUnknownTxpOnResult { get; set; }

        public int? NumberOfLapsToCountForAverageLapTime { get; set; }

        public int? ResultTiebreak1Id { get; set; }

        public int? ResultTiebreak2Id { get; set; }

        public int? ResultTiebreak3Id { get; set; }
    }
}
