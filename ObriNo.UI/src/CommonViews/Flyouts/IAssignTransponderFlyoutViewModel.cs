using System;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for assigning a transponder to a competitor of a session.
    /// </summary>
    public interface IAssignTransponderFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int[] sessionGroups, Func<int, Tuple<bool, short?, int>> competitorLapsLookup, int transponderId, bool useTxMap);
    }
}
