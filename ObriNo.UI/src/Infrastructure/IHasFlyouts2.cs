using System;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Push-based alternative to IHasFlyouts: the host subscribes and adds or removes flyouts as
    /// they are emitted.
    /// </summary>
    public interface IHasFlyouts2
    {
        /// <summary>
        /// Adds a flyout to the flyout collection
        /// </summary>
        IObservable<IFlyoutBaseViewModel> AddFlyout { get; }

        /// <summary>
        /// Removes a flyout from the flyout collection
        /// </summary>
        IObservable<IFlyoutBaseViewModel> RemoveFlyout { get; }
    }
}
