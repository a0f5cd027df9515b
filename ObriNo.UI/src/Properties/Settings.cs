using System.Configuration;

namespace ObriNo.UI.Properties
{
    /// <summary>
    /// The client's settings: where the updater and the local timing service are, the PIN of the
    /// template settings, and the operator's choice of software rendering.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => DefaultInstance;

        /// <summary>
        /// Renders without the graphics card when set; kept per user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableHardwareAcceleration
        {
            get => (bool)this[nameof(DisableHardwareAcceleration)];
            set => this[nameof(DisableHardwareAcceleration)] = value;
        }

        /// <summary>
        /// Where the updater is installed; null lets the updater find its own.
        /// </summary>
        [ApplicationScopedSetting]
        public string UpdaterPath => (string)this[nameof(UpdaterPath)];

        /// <summary>
        /// The folder of the local timing service; "{config}" stands for the build configuration.
        /// </summary>
        [ApplicationScopedSetting]
        public string ServicePath => (string)this[nameof(ServicePath)];

        /// <summary>
        /// The PIN that opens the template settings.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("CEA80")]
        public string TemplatesPin => (string)this[nameof(TemplatesPin)];
    }
}
