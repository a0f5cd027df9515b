/*
 * Data holder pairing a championship round number with bonus points stored as a double.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ChampBonusPointsInfo
    {
        public int RoundNumber { get; set; }
        public double Points { get; set; }
    }
}
