/*
 * Base flyout contract with a read-only leaderboard name and a settable header. It also has an
 * open flag, a MahApps Position, Toggle, a close command and an observable of open-state changes.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows.Input;

namespace ObriNo.UI.Infrastructure
{
    public interface IFlyoutBaseViewModel
    {
        string LeaderboardName { get; }
        string Header { get; set; }

        bool IsOpen { get; set; }

        Position Position { get; set; }

        void Toggle();

        IObservable<bool> IsOpenStateChanged { get; }

        ICommand CloseFlyout { get; }
    }
}
