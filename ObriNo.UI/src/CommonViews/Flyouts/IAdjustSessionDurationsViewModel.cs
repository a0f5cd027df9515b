using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for adjusting the durations of an event's sessions.
    /// </summary>
    public interface IAdjustSessionDurationsViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
