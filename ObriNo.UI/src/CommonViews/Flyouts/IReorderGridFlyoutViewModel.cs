/*
 * Flyout contract opened asynchronously for a given event and session.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface IReorderGridFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId);
    }
}
