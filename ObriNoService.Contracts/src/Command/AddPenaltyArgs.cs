using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds a penalty to a race competitor in a session; ChampPenalty counts only when
    /// ApplyToChamp is set. The reply carries the stored penalty.
    /// </summary>
    public class AddPenaltyArgs : CommandArgsBase<AddPenaltyArgs.Response>
    {
        public static readonly string Command = "ADDCOMPPEN";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public PenaltyTypeInfo PenaltyType { get; set; }
        public float PenaltyValue { get; set; }
        public string Comment { get; set; }
        public bool ApplyToChamp { get; set; }
        public int ChampPenalty { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public CompetitorPenaltyInfo Penalty { get; set; }
        }
    }
}
