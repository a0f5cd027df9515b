using System.Threading.Tasks;
using ObriNo.Core.Enums;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing a competitor on a session's grid.
    /// </summary>
    public interface IEditGridCompetitorFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int eventCompetitorId, int raceCompetitorId, string kartNumber, EventCompetitorType eventCompetitorType, bool canUnallocateKart);
    }
}
