using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for adjusting the start times of an event's sessions.
    /// </summary>
    public interface IAdjustSessionStartTimesViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
