/*
 * Notification payload with a constant Key, wrapping one FirstContactInfo object.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class FirstContactReceived
    {
        public const string Key = "N_FSTCTRCV";

        public FirstContactInfo FirstContact { get; set; }
    }
}
