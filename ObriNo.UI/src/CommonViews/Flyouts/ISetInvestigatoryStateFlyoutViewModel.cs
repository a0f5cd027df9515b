/*
 * Flyout contract shown synchronously for a session, given its name plus a sporting and a
 * technical InvestigatoryState value.
 */
using ObriNo.Core.Enums;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface ISetInvestigatoryStateFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int sessionId, string sessionName, InvestigatoryState sportingState, InvestigatoryState technicalState);
    }
}
