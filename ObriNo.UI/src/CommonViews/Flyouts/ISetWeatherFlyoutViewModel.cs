/*
 * Flyout contract opened asynchronously for a single session identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface ISetWeatherFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int sessionId);
    }
}
