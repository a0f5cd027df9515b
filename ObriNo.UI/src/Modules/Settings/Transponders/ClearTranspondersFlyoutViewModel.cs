/*
 * Flyout that asks the user to confirm clearing transponders. Show stores the caller's clear
 * action and opens the flyout, ConfirmClear runs that action and then closes it, and CancelClear
 * closes it without running the action.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    public class ClearTranspondersFlyoutViewModel : FlyoutBaseViewModel, IClearTranspondersFlyoutViewModel
    {
        private Func<Task> _clearTransponders;

        public ClearTranspondersFlyoutViewModel() : base("ClearTransponders",
            "Clear Transponders", MahApps.Metro.Controls.Position.Left) {}

        public Task Show(Func<Task> clearTransponders)
        {
            _clearTransponders = clearTransponders;
            IsOpen = true;
            // Returns at once, without waiting for the user to choose.
            return Task.FromResult(true);
        }

        public async Task ConfirmClear()
        {
            await _clearTransponders();
            // Runs only after the clear action finishes; if the action throws, the flyout stays
            // open.
            IsOpen = false;
        }

        public void CancelClear()
        {
            IsOpen = false;
        }
    }
}
