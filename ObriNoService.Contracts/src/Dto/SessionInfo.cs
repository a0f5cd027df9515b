/*
 * Full description of one session with its event, timing, grid, points, printing and investigation
 * settings. Most members are plain properties. Printed and SessionTypeCode are computed from other
 * properties on every read and are never stored.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class SessionInfo
    {
        public int EventId { get; set; }
        public EventType EventType { get; set; }
        public bool IsArriveAndDrive { get; set; }
        public bool IsOwnerDriver { get; set; }
        public EventCompetitorType CompetitorType { get; set; }
        public bool SeparateArriveAndDriveSessions { get; set; }
        public int SessionId { get; set; }
        public string EventName { get; set; }
        public DateTime EventStartDate { get; set; }
        public string SessionName { get; set; }
        public string FullName { get; set; }
        public int SessionNumber { get; set; }
        public int? RaceNumber { get; set; }
        public SessionState Status { get; set; }
        /// <summary>
        /// CurrentResultVersion and HasUnIssuedResultChanges are separate values; nothing in this
        /// type keeps them in step.
        /// </summary>
        public int CurrentResultVersion { get; set; }
        public bool HasUnIssuedResultChanges { get; set; }
        public string State { get; set; }
        public bool IsCurrentlyLoadedSession { get; set; }
        /// <summary>
        /// These times are nullable, and null means no value for that moment.
        /// </summary>
        public DateTime? ScheduledStartTime { get; set; }
        public DateTime? SessionStartTime { get; set; }
        public DateTime? SessionEndTime { get; set; }
        public DateTime? LastPrintedTime { get; set; }
        /// <summary>
        /// Printed is true exactly when LastPrintedTime has a value, so clearing that time makes
        /// the session read as unprinted.
        /// </summary>
        public bool Printed => LastPrintedTime.HasValue;
        public bool PublishResults { get; set; }
        public string Duration { get; set; }
        public bool ExpectAllInGroups { get; set; }
        public bool AutoAssignTx { get; set; }
        public bool HighlightTesters { get; set; }
        public int SessionTypeId { get; set; }
        public string SessionType { get; set; }
        public short NumGridsToPrint { get; set; }
        public short NumResultsToPrint { get; set; }
        public short NumCompetitorResultsToPrint { get; set; }
        public short IntermediateResultInterval { get; set; }
        public bool CanGenerateGrids { get; set; }
        public bool CanRegenerateGrids { get; set; }
        /// <summary>
        /// Nullable lap count and tiebreak ids let an unset value differ from zero.
        /// </summary>
        public int? NumberOfLapsToCountForAverageLapTime { get; set; }
        public int? ResultTiebreak1Id { get; set; }
        public int? ResultTiebreak2Id { get; set; }
        public int? ResultTiebreak3Id { get; set; }

        /// <summary>
        /// Maps the SessionType display name to a short code by exact, case-sensitive match. "Timed
        /// Qualifying" and "Combined Qualifying" both give "Q". "semi-final" in lower case, any
        /// unlisted name, or a null SessionType falls to the default and gives an empty string. A
        /// new session type name needs a case added here, or it will have no code.
        /// </summary>
        public string SessionTypeCode
        {
            get
            {
                switch (SessionType)
                {
                    case "Practice":
                        return "P";
                    case "Timed Qualifying":
                    case "Combined Qualifying":
                        return "Q";
                    case "Race":
                        return "R";
                    case "Sprint Heat":
                        return "H";
                    case "Pre Final":
                        return "PF";
                    case "Quarter Final":
                        return "QF";
                    case "Semi-Final":
                        return "SF";
                    case "Final":
                        return "F";
                    case "Time Trial":
                        return "TT";
                    default:
                        return string.Empty;
                }
            }
        }


        public int TrackId { get; set; }
        public string TrackName { get; set; }
        public bool IsRace { get; set; }
        /// <summary>
        /// GridType, Groups, Events and QualifyingMerge refer to other DTOs and stay null until
        /// assigned, since this class has no constructor to fill them.
        /// </summary>
        public SessionGridTypeInfo GridType { get; set; }
        public bool SeparateResultByClass { get; set; }
        public bool SplitGridByClass { get; set; }
        public bool SplitGridBySubClass { get; set; }
        public string GridFormation { get; set; }
        public int[] PointsSchemeIds { get; set; }
        public bool SplitHeatPointsByClass { get; set; }
        public bool IsChampEvent { get; set; }
        public short? ChampRound { get; set; }
        public int[] ChampPointsSchemeIds { get; set; }
        public bool SplitChampPointsByClass { get; set; }
        public int DefaultRaceClass { get; set; }
        public CompetitorGroupInfo[] Groups { get; set; }
        public bool HasChampPenalties { get; set; }
        public bool ShowTyres { get; set; }
        public bool ShowMember { get; set; }
        public int NumberOfCompetitors { get; set; }
        public SessionEventInfo[] Events { get; set; }
        public MergeInfo QualifyingMerge { get; set; }
        public string[] MergeQualifyingGroups { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        /// <summary>
        /// The precision object and investigatory states are stored independently;
        /// CombinedInvestigatoryState is not computed here from the sporting and technical states.
        /// </summary>
        public TimeStampPrecisionInfo TimeStampPrecision { get; set; }
        public bool UseTransponderMap { get; set; }
        public bool UserKarts { get; set; }
        public InvestigatoryState SportingState { get; set; }
        public InvestigatoryState TechnicalState { get; set; }
        public InvestigatoryState CombinedInvestigatoryState { get; set; }
        public ChampionshipSessionType ChampionshipSessionType { get; set; }
        public bool CompleteEventRequired { get; set; }
        public TimingSource PrimaryTimingSource { get; set; }
        public int FirstTimedLapNumber { get; set; }
        /// <summary>
        /// MinLaptime is a nullable TimeStamp, so a missing minimum differs from a zero one.
        /// </summary>
        public TimeStamp? MinLaptime { get; set; }
        public bool HasPitStops { get; set; }
        public bool HideUnknownTxpOnResult { get; set; }
        /// <summary>
        /// Nullable session ids: null means no linked session id is given.
        /// </summary>
        public int? SyncGridsWithSessionId { get; set; }
        public int? SyncKartAssignmentsWithSessionId { get; set; }
        public bool CanSendEmails { get; set; }
    }
}
