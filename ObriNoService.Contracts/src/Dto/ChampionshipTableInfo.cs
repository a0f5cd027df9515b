/*
 * A championship standings table: one score row per competitor, plus the round count, the heat,
 * pre-final and final counts per round, the bonus rounds and the display flags that travel with
 * it.
 */
namespace ObriNoService.Contracts.Dto
{
    
    public class ChampionshipTableInfo
    {
        public int ChampionshipTableId {get; set;}
        public CompetitorChampScoresInfo[] Scores {get; set;}
        public int NumberOfRounds {get; set;}
        public bool CombineRoundScores {get; set;}
        public int HeatsPerRound {get; set;}
        public int PreFinalsPerRound {get; set;}
        public int FinalsPerRound {get; set;}
        public int[] BonusRounds {get; set;}
        public bool IsOwnerDriver {get; set;}
        public bool ShowDriverNumber { get; set; }
    }
}
