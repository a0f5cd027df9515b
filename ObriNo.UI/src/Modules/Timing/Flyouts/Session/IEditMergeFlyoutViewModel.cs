/*
 * Flyout to edit a merge, with flags for copying and multi-event merges.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface IEditMergeFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, int mergeId, bool copy, bool multiEvent);
    }
}
