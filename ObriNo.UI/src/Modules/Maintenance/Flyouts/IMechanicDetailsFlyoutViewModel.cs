/*
 * Flyout contract that Show opens with a mechanic's details.
 */
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    public interface IMechanicDetailsFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(MechanicViewModel mechanic);
    }
}
