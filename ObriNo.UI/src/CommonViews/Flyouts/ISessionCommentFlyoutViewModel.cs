/*
 * Flyout contract whose asynchronous Show takes only a session identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface ISessionCommentFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int sessionId);
    }
}
