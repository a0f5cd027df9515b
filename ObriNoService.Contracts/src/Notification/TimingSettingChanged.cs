/*
 * Notification payload with a constant Key, a setting key enum and its new value held as text.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class TimingSettingChanged
    {
        public const string Key = "N_TMGSETCHG";

        public TimingSettingKey SettingKey { get; set; }
        public string NewSettingValue { get; set; }
    }
}
