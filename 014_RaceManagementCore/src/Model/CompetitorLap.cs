namespace RaceManagement.Core.Model
{
    public class CompetitorLap
    {
    }
}
