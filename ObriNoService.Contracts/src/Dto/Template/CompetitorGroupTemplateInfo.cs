/*
 * Template entry for a competitor group: code, name and a nullable minimum competitor count.
 */
namespace ObriNoService.Contracts.Dto.Template
{
    public class CompetitorGroupTemplateInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int? MinCompetitorThreshold { get; set; }
    }
}
