using Caliburn.Micro;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// Shows the state of the connection to the timing service and of its loops and displays.
    /// </summary>
    public interface IServerStatusViewModel : IScreen
    {
    }
}
