namespace ObriNoService.Contracts.Dto.Export
{
    /// <summary>
    /// One session or merge chosen for the FIA IKR result export.
    /// </summary>
    public class FiaIkrResultSelection
    {
        public int Id { get; set; }
        public SessionListTypeInfo Type { get; set; }
        public string Name { get; set; }
    }
}
