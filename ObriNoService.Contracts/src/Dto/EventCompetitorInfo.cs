namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Competitor as listed for an event, with whether it can be deleted and its championship
    /// position.
    /// </summary>
    public class EventCompetitorInfo : CompetitorInfo
    {
        public bool CanDelete { get; set; }
        /// <summary>
        /// Null when the competitor has no eligible championship score.
        /// </summary>
        public int? ChampionshipPosition { get; set; }
    }
}
