using Caliburn.Micro;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The main window's view model, shown first at startup.
    /// </summary>
    public interface IShell : IScreen
    {
    }
}
