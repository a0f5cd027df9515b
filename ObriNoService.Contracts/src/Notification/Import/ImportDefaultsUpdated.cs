/*
 * Notification consisting only of a constant Key, with no payload fields of its own.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification.Import
{
    public class ImportDefaultsUpdated
    {
        public const string Key = "N_IMPDFTCHG";
    }
}
