/*
 * Caliburn.Micro tools screen exposing Order, Show and an observable stream of visibility changes.
 */
using System;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tools
{
    public interface IToolsViewModel : IScreen
    {
        int Order { get; }

        bool Show { get; }

        IObservable<bool> VisibilityChanged { get; }
    }
}
