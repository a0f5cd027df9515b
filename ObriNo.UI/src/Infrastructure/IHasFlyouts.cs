/*
 * Exposes a Caliburn.Micro observable collection holding the owner's flyout view models.
 */
using Caliburn.Micro;

namespace ObriNo.UI.Infrastructure
{
    public interface IHasFlyouts
    {
        IObservableCollection<IFlyoutBaseViewModel> Flyouts { get; }
    }
}
