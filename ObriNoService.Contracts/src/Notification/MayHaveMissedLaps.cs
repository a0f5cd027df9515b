/*
 * Notification consisting only of a constant Key, with no payload fields.
 */
namespace ObriNoService.Contracts.Notification
{
    public class MayHaveMissedLaps
    {
        public const string Key = "N_MISLAPS";
    }
}
