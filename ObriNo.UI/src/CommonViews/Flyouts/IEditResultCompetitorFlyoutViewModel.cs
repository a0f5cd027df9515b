using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing a competitor's confirmed result in a session.
    /// </summary>
    public interface IEditResultCompetitorFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, ConfirmedResultInfo competitorResult, bool hasChampPenalties, TimeStampPrecisionInfo timestampPrecision, bool isOwnerDriver, EventCompetitorType competitorType, bool useKarts, bool useTxMap, bool isRace);
    }
}
