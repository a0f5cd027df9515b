/*
 * Notification payload with a constant Key and an image file name.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TvImageAdded
    {
        public const string Key = "N_ADDTVIMG";

        public string FileName { get; set; }
    }
}
