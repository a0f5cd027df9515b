using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for assigning a kart to a competitor of a session.
    /// </summary>
    public interface IAssignKartFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int kartId, string kartName);
    }
}
