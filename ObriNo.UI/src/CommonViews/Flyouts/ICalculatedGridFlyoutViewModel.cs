using System;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for calculating the grids of sessions.
    /// </summary>
    public interface ICalculatedGridFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int[] sessionIds, Func<int[], Task> printCallback);
    }
}
