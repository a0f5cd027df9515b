/*
 * Pairs a template session's name with its duration text.
 */
namespace ObriNoService.Contracts.Dto
{
    public class TemplateSessionDurationInfo
    {
        public string SessionName { get; set; }
        public string Duration { get; set; }
    }
}
