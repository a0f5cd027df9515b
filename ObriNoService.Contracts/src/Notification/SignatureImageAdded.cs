/*
 * Notification payload with a constant Key and an image file name.
 */
namespace ObriNoService.Contracts.Notification
{
    public class SignatureImageAdded
    {
        public const string Key = "N_ADDSIGIMG";

        public string FileName { get; set; }
    }
}
