/*
 * Groups the settings for each display kind into one object, with a single settings object for
 * most kinds and arrays for multi-line displays and flag points, all null until set.
 */
namespace ObriNoService.Contracts.Dto
{
    public class DisplaySettingInfo
    {
        public SingleLineDisplaySettings SingleLineDisplay { get; set; }
        public MultiLineDisplaySettings[] MultiLineDisplay { get; set; }
        public LiveTimingDisplaySettings LiveTiming { get; set; }
        public EflagDisplaySettings EflagDisplay { get; set; }
        public FlagPointInfo[] FlagPoints { get; set; }
        public SafetyLightDisplaySettings SafetyLights { get; set; }
        public RMonitorDisplaySettings RMonitorDisplay { get; set; }
    }
}
