namespace RaceManagement.Core.Model.Championships
{
    /// <summary>
    /// Extra points awarded for a championship round; stored in one column of the championship by
    /// ChampBonusPointsUserType.
    /// </summary>
    public class ChampionshipBonusPoints
    {
        public int RoundNumber { get; set; }

        public double Points { get; set; }
    }
}
