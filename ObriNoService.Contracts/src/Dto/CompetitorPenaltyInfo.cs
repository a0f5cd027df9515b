/*
 * A penalty given to a race competitor in a session: its type, its value and preformatted text, a
 * comment, when it was applied, and a championship flag with a championship amount that may be
 * null.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    
    public class CompetitorPenaltyInfo
    {
        public int SessionId {get;set;}
        public int RaceCompetitorId {get; set;}
        public int PenaltyId { get; set; }
        public PenaltyTypeInfo PenaltyType { get; set; }
        public float PenaltyValue { get; set; }
        public string FormattedPenalty { get; set; }
        public string Comment { get; set; }
        public DateTime WhenApplied {get; set;}
        public bool ApplyToChamp { get; set; }
        public int? ChampPenalty {get; set; }
    }
}
