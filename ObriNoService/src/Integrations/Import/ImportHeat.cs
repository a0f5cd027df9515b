namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One booked heat of the classes named by ClassKey, with its grid.
    /// </summary>
    public class ImportHeat
    {
        public string Name { get; set; }

        public int Number { get; set; }

        public string GridType { get; set; }

        public int HeatsPerCompetitor { get; set; }

        /// <summary>
        /// The heat's class ids in order, joined with '_'.
        /// </summary>
        public string ClassKey { get; set; }

        public HeatGrid[] Grid { get; set; }
    }
}
