/*
 * Notification payload with a constant Key, wrapping one SessionTimingConfiguration object.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Notification
{
    public class SessionTimingConfigurationChanged
    {
        public const string Key = "N_SESTIMCFGCHG";

        public SessionTimingConfiguration Config { get; set; }
    }
}
