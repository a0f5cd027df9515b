/*
 * Flyout contract opened by Show with the service item to edit.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    public interface IEditServiceItemFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(ServiceItemViewModel item);
    }
}
