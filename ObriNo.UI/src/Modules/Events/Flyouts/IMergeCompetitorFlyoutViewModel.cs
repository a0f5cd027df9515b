/*
 * Flyout contract opened asynchronously for a competitor within one championship.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface IMergeCompetitorFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int championshipId, int competitorId);
    }
}
