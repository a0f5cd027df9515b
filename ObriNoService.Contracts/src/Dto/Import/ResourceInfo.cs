namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// A bookable resource of the promoter's booking system; Selected marks the ones imported.
    /// </summary>
    public class ResourceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
    }
}
