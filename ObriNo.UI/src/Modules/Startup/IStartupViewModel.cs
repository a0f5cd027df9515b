using Caliburn.Micro;

namespace ObriNo.UI.Modules.Startup
{
    /// <summary>
    /// The first screen: finds and connects to a timing service and checks the licence.
    /// </summary>
    public interface IStartupViewModel : IScreen
    {
    }
}
