namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One booked competitor's place on a heat's grid.
    /// </summary>
    public class HeatGrid
    {
        public int Position { get; set; }

        public string ExternalCompetitorId { get; set; }

        public string[] DriverNames { get; set; }
    }
}
