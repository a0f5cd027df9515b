namespace RaceManagement.Core.Model.SessionTypes
{
    public class CompetitorLaps
    {
    }
}
