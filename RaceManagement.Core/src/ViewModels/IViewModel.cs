/*
 * Gives a view model's lifecycle: Cleanup, a Closed stream, and a close check.
 */
using System;
using System.Reactive;

namespace RaceManagement.Core.ViewModels
{
    public interface IViewModel
    {
        void Cleanup();

        IObservable<Unit> Closed { get; }

        bool ShouldClose();
    }
}
