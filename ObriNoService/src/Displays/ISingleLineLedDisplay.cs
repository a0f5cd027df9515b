using System.Collections.Generic;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays
{
    /// <summary>
    /// A one-line lap counter or clock on a serial port.
    /// </summary>
    public interface ISingleLineLedDisplay : IDisplay
    {
        string ComPort { get; set; }

        int Luminicity { get; set; }

        int DisplayId { get; set; }

        SingleLineDisplayModel Model { get; set; }

        Dictionary<string, string> AdditionalSettings { get; set; }

        /// <summary>
        /// Switches the display to showing the time of day.
        /// </summary>
        void ShowClock();
    }
}
