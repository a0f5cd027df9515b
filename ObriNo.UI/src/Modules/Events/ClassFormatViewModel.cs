using ObriNoService.Contracts.Dto.Import;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// A format a class group can be run in: heats, total time or an event template.
    /// </summary>
    public class ClassFormatViewModel
    {
        public ClassFormatViewModel(ClassGroupFormatInfo format, int templateId, string name)
        {
            Format = format;
            TemplateId = templateId;
            Name = name;
        }

        public ClassGroupFormatInfo Format { get; }

        public int TemplateId { get; }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
