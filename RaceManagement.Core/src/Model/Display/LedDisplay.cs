namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// An LED panel on a serial link; its port and panel options live in the settings.
    /// </summary>
    public abstract class LedDisplay : TimingDisplayBase
    {
        public virtual string ComPort
        {
            get => GetSetting<string>(nameof(ComPort), null);
            set => SetSetting(nameof(ComPort), value);
        }

        /// <summary>
        /// Only notifications for these competitor ids are shown; empty shows all.
        /// </summary>
        public virtual int[] Filter
        {
            get => GetSetting(nameof(Filter), new int[0]);
            set => SetSetting(nameof(Filter), value);
        }

        public virtual string DisplayType
        {
            get => GetSetting<string>(nameof(DisplayType), null);
            set => SetSetting(nameof(DisplayType), value);
        }
    }
}
