/*
 * Notification payload with a constant Key and a single promoter id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class ExternalEventsChanged
    {
        public const string Key = "N_EXTEVTCHG";

        public int PromoterId { get; set; }
    }
}
