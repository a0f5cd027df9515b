/*
 * Flyout contract whose asynchronous Show takes event and session identifiers.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface ISelectCompetitorFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId);
    }
}
