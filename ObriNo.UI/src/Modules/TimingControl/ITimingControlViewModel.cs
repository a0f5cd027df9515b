using Caliburn.Micro;

namespace ObriNo.UI.Modules.TimingControl
{
    /// <summary>
    /// Runs the timing of the open event's sessions.
    /// </summary>
    public interface ITimingControlViewModel : IScreen
    {
    }
}
