/*
 * Arguments for building a composite event template: a name, an optional promoter, a track and the
 * class groups it holds.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Dto
{
    public class CompositeEventTemplateArgs
    {
        public string Name { get; set; }
        public int? PromoterId { get; set; }
        public int TrackId { get; set; }
        public CompositeEventClassGroupInfo[] ClassGroups { get; set; }
    }

}
