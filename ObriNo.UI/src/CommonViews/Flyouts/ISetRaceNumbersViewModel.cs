/*
 * Flyout contract opened asynchronously for a single event identifier.
 */
using ObriNo.UI.Infrastructure;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface ISetRaceNumbersViewModel : IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
