/*
 * A request that adds penalties in one session from a batch of IncidentPenalty entries. Each entry
 * names the incident decisions, the competitor, a penalty type and value, and championship
 * options. The reply returns a single CompetitorPenaltyInfo even when several penalties are sent.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.Incidents
{
    public class AddIncidentPenaltiesArgs : CommandArgsBase<AddIncidentPenaltiesArgs.Response>
    {
        public static readonly string Command = "ADDINCDTPENS";

        public int SessionId { get; set; }

        public IncidentPenalty[] Penalties { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return AddIncidentPenaltiesArgs.Command; }
            }

            public CompetitorPenaltyInfo Penalty { get; set; }
        }
    }

    /// <summary>
    /// One penalty entry in the batch. PenaltyValue is a float while ChampPenalty is an int, and
    /// ApplyToChamp is a separate switch beside ChampPenalty.
    /// </summary>
    public class IncidentPenalty
    {
        public int IncidentDecisionId { get; set; }

        public int IncidentManagementDecisionId { get; set; }

        public int RaceCompetitorId { get; set; }

        public PenaltyTypeInfo PenaltyType { get; set; }

        public float PenaltyValue { get; set; }

        public string Comment { get; set; }

        public bool ApplyToChamp { get; set; }

        public int ChampPenalty { get; set; }
    }
}
