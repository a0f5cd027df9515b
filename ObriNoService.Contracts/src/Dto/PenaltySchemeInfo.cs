namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Named set of penalty templates offered when penalising a competitor.
    /// </summary>
    public class PenaltySchemeInfo
    {
        public int PenaltySchemeId { get; set; }
        public string Name { get; set; }
        public bool Archived { get; set; }
        public PenaltyTemplateInfo[] Templates { get; set; }
    }
}
