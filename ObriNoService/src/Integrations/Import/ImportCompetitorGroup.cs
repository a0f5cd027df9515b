namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// A group within a booked class.
    /// </summary>
    public class ImportCompetitorGroup
    {
        public string Code { get; set; }

        public string Name { get; set; }
    }
}
