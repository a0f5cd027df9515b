/*
 * Flyout contract that Show opens to edit a session within an event.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface IEditSessionFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, int sessionId);
    }
}
