/*
 * Carries one incident decision with the event, session and competitor it concerns, flattened to
 * ids plus display names and numbers, and the penalty type, value, regulation and reason.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Incidents
{
    public class UnappliedIncidentDto
    {
        public int IncidentDecisionId { get; set; }
        public int EventId { get; set; }
        public string EventName { get; set; }
        public int SessionId { get; set; }
        public string SessionName { get; set; }
        public int RaceEventCompetitorId { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public IncidentPenaltyType PenaltyType { get; set; }
        public int PenaltyValue { get; set; }
        public string Regulation { get; set; }
        public string Reason { get; set; }
        public DateTime DecisionMadeDateTimeUtc { get; set; }
        /// <summary>
        /// Nullable, unlike DecisionMadeDateTimeUtc, so it can hold no time at all.
        /// </summary>
        public DateTime? AppliedInTimingUtc { get; set; }
        public bool Archived { get; set; }
    }
}
