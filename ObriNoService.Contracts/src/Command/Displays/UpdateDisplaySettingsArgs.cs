/*
 * A request carrying settings for several display kinds at once: single-line, multi-line, live
 * timing, eflag, safety light and RMonitor, plus a list of flag points. The reply returns a
 * FlagPointInfo array.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.Displays
{
    public class UpdateDisplaySettingsArgs : CommandArgsBase<UpdateDisplaySettingsArgs.Response>
    {
        public static readonly string Command = "UPDDISPSTNG";

        public SingleLineDisplaySettings SingleLineDisplaySettings { get; set; }

        /// <summary>
        /// An array, so several multi-line displays can be set in one request, while every other
        /// display kind here takes a single settings object.
        /// </summary>
        public MultiLineDisplaySettings[] MultiLineDisplaySettings { get; set; }

        public LiveTimingDisplaySettings LiveTimingSettings { get; set; }

        public EflagDisplaySettings EflagDisplaySettings { get; set; }

        public FlagPointInfo[] FlagPoints { get; set; }

        public SafetyLightDisplaySettings SafetyLightSettings { get; set; }

        public RMonitorDisplaySettings RMonitorSettings { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return UpdateDisplaySettingsArgs.Command; }
            }

            public FlagPointInfo[] FlagPoints { get; set; }
        }
    }
}
