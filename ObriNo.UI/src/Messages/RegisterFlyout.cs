using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Asks the shell to show the flyout whenever it opens.
    /// </summary>
    public class RegisterFlyout
    {
        public IFlyoutBaseViewModel FlyoutViewModel { get; set; }
    }
}
