using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// One group of classes for a new event: its classes, how they are run (heats or an event
    /// template) and the group type.
    /// </summary>
    public class ClassGroupInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Comma separated class codes.
        /// </summary>
        public string ClassCodes { get; set; }
        public GroupTypeInfo GroupType { get; set; }
        public int Sequence { get; set; }
        public RaceClassSelectionDto[] Classes { get; set; }
        public ClassGroupFormatInfo Format { get; set; }
        public int NumberOfHeats { get; set; }
        /// <summary>
        /// Event template used when Format is EventTemplate; null for none.
        /// </summary>
        public int? TemplateId { get; set; }
    }
}
