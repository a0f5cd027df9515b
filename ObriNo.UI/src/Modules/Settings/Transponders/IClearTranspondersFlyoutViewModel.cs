/*
 * Flyout whose Show receives the asynchronous transponder-clearing operation as a Func<Task>.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    public interface IClearTranspondersFlyoutViewModel : IFlyoutBaseViewModel
    {
        Task Show(Func<Task> clearTransponders);
    }
}
