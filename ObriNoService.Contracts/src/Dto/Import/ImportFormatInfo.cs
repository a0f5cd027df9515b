namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// How an imported class is run: as heats or from an event template.
    /// </summary>
    public class ImportFormatInfo
    {
        public ClassGroupFormatInfo Format { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
    }
}
