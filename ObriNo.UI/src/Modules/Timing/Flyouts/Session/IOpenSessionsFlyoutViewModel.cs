/*
 * Flyout whose Show completes asynchronously with a DateTime result.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface IOpenSessionsFlyoutViewModel : IFlyoutBaseViewModel
    {
        Task<DateTime> Show();
    }
}
