/*
 * Notification payload with the same fields as the template-added payload, but under its own
 * constant Key value.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class EventTemplateUpdated
    {
        public const string Key = "N_UPDEVTTMPLT";

        public int EventTemplateId { get; set; }
        public string TemplateName { get; set; }
        public EventType EventType { get; set; }
        public string GroupName { get; set; }
        public double Sequence { get; set; }
    }
}
