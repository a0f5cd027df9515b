using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays
{
    /// <summary>
    /// The live results web publisher run as one of the service's displays.
    /// </summary>
    public interface IWebPublisherDisplay : IDisplay
    {
    }
}
