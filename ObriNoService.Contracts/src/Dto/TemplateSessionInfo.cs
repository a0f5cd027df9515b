/*
 * Describes one template session: type id, code and name, session and group names, duration text
 * and a nullable minimum competitor count.
 */
namespace ObriNoService.Contracts.Dto
{
    public class TemplateSessionInfo
    {
        public int SessionTypeId { get; set; }
        public string SessionTypeCode { get; set; }
        public string SessionTypeName { get; set; }
        public string SessionName { get; set; }
        public string GroupName { get; set; }
        public string Duration { get; set; }
        public int? MinCompetitors { get; set; }
    }
}
