/*
 * Flyout contract publishing event identifiers through the EventOpened observable.
 */
using System;

namespace ObriNo.UI.Modules.Events
{
    public interface IOpenEventsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        IObservable<int> EventOpened { get; }
    }
}
