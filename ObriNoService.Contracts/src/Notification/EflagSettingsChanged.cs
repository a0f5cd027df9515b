/*
 * Notification consisting only of a constant Key, with no data fields.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EflagSettingsChanged
    {
        public const string Key = "N_EFLGSETCHG";
    }
}
