/*
 * Holds the connection options shared by network-fed displays, each kept under its own key in the
 * Settings JSON and read through GetSetting, which falls back to the given default when the key is
 * absent or null.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A display fed over the network; where to reach it lives in the settings.
    /// </summary>
    public abstract class WebSocketDisplayBase : TimingDisplayBase
    {
        public virtual string Model
        {
            get => GetSetting<string>(nameof(Model), null);
            set => SetSetting(nameof(Model), value);
        }

        public virtual SafetyLightDisplayType DisplayType
        {
            // An unset or null option reads as the enum's zero value.
            get => GetSetting(nameof(DisplayType), default(SafetyLightDisplayType));
            set => SetSetting(nameof(DisplayType), value);
        }

        public virtual string ConnectionString
        {
            get => GetSetting<string>(nameof(ConnectionString), null);
            set => SetSetting(nameof(ConnectionString), value);
        }

        public virtual int Port
        {
            // Reads 0 when no port has been stored.
            get => GetSetting(nameof(Port), 0);
            set => SetSetting(nameof(Port), value);
        }
    }
}
