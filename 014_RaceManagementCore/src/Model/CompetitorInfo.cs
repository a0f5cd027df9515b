namespace RaceManagement.Core.Model
{
    public class CompetitorInfo
    {
    }
}
