/*
 * Describes a named, ordered group of classes built from a template, with the class entries held
 * in Classes.
 */
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Dto.Import
{
    public class CompositeEventClassGroupInfo
    {
        public CompositeEventClassInfo[] Classes { get; set; }

        public string Name { get; set; }

        public int Sequence { get; set; }

        public int TemplateId { get; set; }

        public string TemplateOverrides { get; set; }
    }
}
