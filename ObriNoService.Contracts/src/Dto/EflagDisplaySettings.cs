using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Settings of the driver notification (e-flag) display.
    /// </summary>
    public class EflagDisplaySettings : DisplayBase
    {
        public string Model { get; set; }
        public string ConnectionDetails { get; set; }
        public int BaudRate { get; set; }
        public int ControllerId { get; set; }
        public bool AutoLastLap { get; set; }
        public bool LastLapOverridesWarnings { get; set; }
        public bool AutoChequeredFlag { get; set; }
        public bool ChequeredFlagOverridesWarnings { get; set; }
        public bool AutoFalseStart { get; set; }
        public int HoldTime { get; set; }
        public string InfoTextColour { get; set; }
        public bool ShowClockWhenIdle { get; set; }
        public EflagNumberColourOption NumberColourOption { get; set; }
        /// <summary>
        /// Ids the display is limited to; empty for no filter.
        /// </summary>
        public int[] Filter { get; set; }
    }
}
