namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// Classes booked to race together, with the heats they share.
    /// </summary>
    public class ImportClassGroup
    {
        public string Name { get; set; }

        /// <summary>
        /// "Split" for classes split across heats; anything else races the classes combined.
        /// </summary>
        public string GroupType { get; set; }

        public bool HasGrids { get; set; }

        public int HeatsPerDriver { get; set; }

        public int TotalHeats { get; set; }

        public ImportClass[] Classes { get; set; }
    }
}
