/*
 * Flyout for adding a competitor to a session; kartId is optional.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts
{
    public interface IAddCompetitorFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, int sessionId, int defaultClass, int? kartId);
    }
}
