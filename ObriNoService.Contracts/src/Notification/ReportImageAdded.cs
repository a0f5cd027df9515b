/*
 * Notification payload with a constant Key and an image file name.
 */
namespace ObriNoService.Contracts.Notification
{
    public class ReportImageAdded
    {
        public const string Key = "N_ADDRPTIMG";

        public string FileName { get; set; }
    }
}
