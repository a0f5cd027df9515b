/*
 * Flyout contract that displays licence information when Show is called.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Shell.Flyouts
{
    public interface ILicenseFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show();
    }
}
