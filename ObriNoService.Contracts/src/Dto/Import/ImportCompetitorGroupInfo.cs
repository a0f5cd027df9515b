/*
 * Competitor group of an imported class, with a code and a name.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public class ImportCompetitorGroupInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
