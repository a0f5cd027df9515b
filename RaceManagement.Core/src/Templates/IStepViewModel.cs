/*
 * Describes one step of an import flow. It shares an EventImporter, streams whether forward and
 * back navigation are allowed, has a heading, can load and validate, and can ask to be skipped.
 */
using RaceManagement.Core.BookingIntegration;
using System;
using System.Reactive;

namespace RaceManagement.Core.Templates
{
    public enum NavigationButtonState { Disable, Enable, EnableAndInvoke }
    public interface IStepViewModel
    {
        EventImporter EventImporter { get; set; }

        IObservable<NavigationButtonState> CanMoveNext { get; }
        IObservable<bool> CanMoveBack { get; }

        string StepHeading { get; }

        void Load();

        bool Validate();

        bool ShouldSkip();
    }
}
