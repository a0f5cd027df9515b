/*
 * Break-editing flyout that also implements IDataErrorInfo, so bindings can show per-property
 * validation errors.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface IEditBreakFlyoutViewModel : IFlyoutBaseViewModel, IDataErrorInfo
    {
        Task Show(int eventId, int breakId);
    }
}
