/*
 * Notification payload with a constant Key describing a template by id, name, event type and group
 * name. Its Sequence is a double rather than an integer.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class EventTemplateAdded
    {
        public const string Key = "N_ADDEVTTMPLT";

        public int EventTemplateId { get; set; }
        public string TemplateName { get; set; }
        public EventType EventType { get; set; }
        public string GroupName { get; set; }
        public double Sequence { get; set; }
    }
}
