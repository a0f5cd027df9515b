/*
 * Flyout contract that Show opens for adding an item to an event.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface IAddItemFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId);
    }
}
