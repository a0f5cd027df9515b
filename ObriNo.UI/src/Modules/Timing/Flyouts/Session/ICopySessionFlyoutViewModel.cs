/*
 * Flyout contract that Show opens to copy a given session of an event.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface ICopySessionFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, int sessionId);
    }
}
