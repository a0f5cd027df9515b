/*
 * Release information flyout whose Show is asynchronous and can be awaited.
 */
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Shell.Flyouts
{
    public interface IReleaseInfoFlyoutViewModel : IFlyoutBaseViewModel
    {
        Task Show();
    }
}
