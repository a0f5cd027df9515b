/*
 * One row of a session list: event and session identity, type names and code, status, timing
 * moments, issue and grid-generation times, class and group ids, and investigatory states. Unlike
 * SessionInfo, it carries SessionTypeCode as a stored string rather than computing it from the
 * type name.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class SessionListInfo
    {
        public SessionListTypeInfo Type { get; set; }

        public int EventId { get; set; }
        public DateTime EventDate { get; set; }
        public string EventName { get; set; }
        public EventType EventType { get; set; }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }

        public int SessionTypeId { get; set; }
        public string SessionTypeCode { get; set; }
        public string SessionTypeName { get; set; }
        public string FullName { get; set; }
        public int? RaceNumber { get; set; }

        public SessionListStatusInfo Status { get; set; }

        public string State { get; set; }

        public bool IsCurrentlyLoadedSession { get; set; }
        public string Duration { get; set; }

        /// <summary>
        /// Nullable moments; null means no value for that time.
        /// </summary>
        public DateTime? ScheduledStartTime { get; set; }
        public DateTime? ActualStartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime? LastPrintTime { get; set; }

        public DateTime? LastIssued { get; set; }
        public DateTime? GridLastGenerated { get; set; }
        public int ResultVersion { get; set; }
        public int NumberOfCompetitors { get; set; }
        public bool AutoAssignTransponders { get; set; }

        /// <summary>
        /// ClassIds and GroupIds are null until set, not empty arrays.
        /// </summary>
        public int[] ClassIds { get; set; }
        public int[] GroupIds { get; set; }

        /// <summary>
        /// GridTypeId is nullable here, so a session without a grid type can be told apart from id
        /// zero.
        /// </summary>
        public int? GridTypeId { get; set; }

        public bool IsRace { get; set; }
        public bool HasGridPoints { get; set; }

        public int NumberOfQualifyingGroups { get; set; }
        public bool HasAllCompetitors { get; set; }
        public bool DisableWebResults { get; set; }

        public InvestigatoryState TechnicalState { get; set; }
        public InvestigatoryState SportingState { get; set; }
        public InvestigatoryState CombinedInvestigatoryState { get; set; }

        public bool HasUnappliedDecisions { get; set; }
    }
}
