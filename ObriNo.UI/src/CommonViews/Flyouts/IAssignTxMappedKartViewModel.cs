using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for assigning a transponder-mapped kart to a competitor of a session.
    /// </summary>
    public interface IAssignTxMappedKartViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, string kartNumber, int transponderNumber, string name);
    }
}
