namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Grid report template file.
    /// </summary>
    public class GridTemplateInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
