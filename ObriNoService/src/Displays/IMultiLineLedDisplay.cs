using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays
{
    /// <summary>
    /// A results board of several lines on a serial port.
    /// </summary>
    public interface IMultiLineLedDisplay : IDisplay
    {
        string ComPort { get; set; }

        int DisplayId { get; set; }

        MultilineDisplayModel Model { get; set; }
    }
}
