/*
 * Notification payload with a constant Key and a single template id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventTemplateDeleted
    {
        public const string Key = "N_DELEVTTMPLT";

        public int EventTemplateId { get; set; }
    }
}
