/*
 * Caliburn.Micro TV screen exposing Order, Show and an observable stream of visibility changes.
 */
using System;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv
{
    public interface ITvViewModel : IScreen
    {
        int Order { get; }

        bool Show { get; }

        IObservable<bool> VisibilityChanged { get; }
    }
}
