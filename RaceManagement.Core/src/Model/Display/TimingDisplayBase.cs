using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A display the service drives (lap counter, board, flag panel, feed). Each kind keeps its
    /// own options in the Settings column as JSON; the option properties read and write that JSON
    /// and are not mapped themselves (AutomappingConfiguration skips them). Persisted entity:
    /// members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public abstract class TimingDisplayBase : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual StartupMode StartupMode { get; set; }

        /// <summary>
        /// The display's options as a JSON object.
        /// </summary>
        public virtual string Settings { get; set; }

        /// <summary>
        /// Whether the display is switched on now; kept in the settings.
        /// </summary>
        public virtual bool Enabled
        {
            get => GetSetting(nameof(Enabled), false);
            set => SetSetting(nameof(Enabled), value);
        }

        /// <summary>
        /// The kind of display, as shown to users.
        /// </summary>
        public abstract string Type { get; }

        public virtual bool AutoLastLap
        {
            get => GetSetting(nameof(AutoLastLap), false);
            set => SetSetting(nameof(AutoLastLap), value);
        }

        public virtual bool LastLapOverridesWarnings
        {
            get => GetSetting(nameof(LastLapOverridesWarnings), false);
            set => SetSetting(nameof(LastLapOverridesWarnings), value);
        }

        public virtual bool AutoChequeredFlag
        {
            get => GetSetting(nameof(AutoChequeredFlag), false);
            set => SetSetting(nameof(AutoChequeredFlag), value);
        }

        public virtual bool ChequeredFlagOverridesWarnings
        {
            get => GetSetting(nameof(ChequeredFlagOverridesWarnings), false);
            set => SetSetting(nameof(ChequeredFlagOverridesWarnings), value);
        }

        public virtual bool AutoFalseStart
        {
            get => GetSetting(nameof(AutoFalseStart), false);
            set => SetSetting(nameof(AutoFalseStart), value);
        }

        /// <summary>
        /// Seconds a message stays up.
        /// </summary>
        public virtual int HoldTime
        {
            get => GetSetting(nameof(HoldTime), 0);
            set => SetSetting(nameof(HoldTime), value);
        }

        public virtual bool ShowKnob
        {
            get => GetSetting(nameof(ShowKnob), false);
            set => SetSetting(nameof(ShowKnob), value);
        }

        public virtual string InfoTextColour
        {
            get => GetSetting<string>(nameof(InfoTextColour), null);
            set => SetSetting(nameof(InfoTextColour), value);
        }

        public virtual bool ShowClockWhenIdle
        {
            get => GetSetting(nameof(ShowClockWhenIdle), false);
            set => SetSetting(nameof(ShowClockWhenIdle), value);
        }

        public virtual EflagNumberColourOption NumberColourOption
        {
            get => GetSetting(nameof(NumberColourOption), default(EflagNumberColourOption));
            set => SetSetting(nameof(NumberColourOption), value);
        }

        /// <summary>
        /// Reads one option; a missing option or unreadable settings give the default.
        /// </summary>
        protected T GetSetting<T>(string name, T defaultValue)
        {
            var settings = ParseSettings();
            var token = settings[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            return token.ToObject<T>();
        }

        protected void SetSetting<T>(string name, T value)
        {
            var settings = ParseSettings();
            settings[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            Settings = settings.ToString(Formatting.None);
        }

        private JObject ParseSettings()
        {
            if (string.IsNullOrWhiteSpace(Settings))
            {
                return new JObject();
            }

            try
            {
                return JObject.Parse(Settings);
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
