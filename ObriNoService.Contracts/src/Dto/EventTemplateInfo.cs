/*
 * Holds one stored event template as plain properties with no logic.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Stored event template; TemplateParameters holds the template text.
    /// </summary>
    public class EventTemplateInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public EventType EventType { get; set; }
        public int Sequence { get; set; }
        public string TemplateParameters { get; set; }
        /// <summary>
        /// This array is kept alongside TemplateParameters, and nothing in this class ties the two
        /// together.
        /// </summary>
        public TemplateSessionInfo[] SessionSettings { get; set; }
    }
}
