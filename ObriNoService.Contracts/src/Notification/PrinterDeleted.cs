/*
 * Notification payload with a constant Key and a single printer id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class PrinterDeleted
    {
        public const string Key = "N_PRTSDEL";

        public int PrinterId { get; set; }
    }
}
