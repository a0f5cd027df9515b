namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One driver of a booked team.
    /// </summary>
    public class ImportTeamDriver
    {
        public string CompetitorId { get; set; }

        public string Name { get; set; }
    }
}
