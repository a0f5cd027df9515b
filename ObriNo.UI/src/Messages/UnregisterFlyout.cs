using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Asks the shell to stop showing the flyout.
    /// </summary>
    public class UnregisterFlyout
    {
        public IFlyoutBaseViewModel FlyoutViewModel { get; set; }
    }
}
