using System;
using System.Collections.Generic;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for clearing the kart allocations of a session.
    /// </summary>
    public interface IClearKartAllocationsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        void Show(int eventId, int sessionId, IEnumerable<Tuple<int, string, string[]>> existingAllocations);
    }
}
