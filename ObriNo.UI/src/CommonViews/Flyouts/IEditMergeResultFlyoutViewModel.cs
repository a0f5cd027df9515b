using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing a competitor's merged result.
    /// </summary>
    public interface IEditMergeResultFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int mergeId, MergeResultViewModel mergeResultViewModel, bool showNumber);
    }
}
