/*
 * Flyout contract opened by Show with the component to edit.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    public interface IEditComponentFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(ComponentViewModel component);
    }
}
