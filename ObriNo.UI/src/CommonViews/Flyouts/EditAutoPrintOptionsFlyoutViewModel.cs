/*
 * Keeps one session's auto-print setting in a left-side flyout. Show loads the session id and
 * interval and opens the flyout, and Apply writes the interval back through the timing service. An
 * interval of 0 stands for "off" in both directions.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class EditAutoPrintOptionsFlyoutViewModel : FlyoutBaseViewModel, IEditAutoPrintOptionsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private bool _autoPrintEnabled;
        private short _autoPrintInterval;
        private int _sessionId;

        public EditAutoPrintOptionsFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("AutoPrintOptions", "Auto print options", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public bool AutoPrintEnabled
        {
            get { return _autoPrintEnabled; }
            set { Set(ref _autoPrintEnabled, value, "AutoPrintEnabled"); }
        }

        public short AutoPrintInterval
        {
            get { return _autoPrintInterval; }
            set { Set(ref _autoPrintInterval, value, "AutoPrintInterval"); }
        }

        public void Show(int sessionId, short autoPrintInterval)
        {
            _sessionId = sessionId;
            // A positive interval loads as enabled and 0 or below as disabled. For example, 30
            // gives enabled with 30, and 0 gives disabled with 0.
            AutoPrintEnabled = autoPrintInterval > 0;
            AutoPrintInterval = autoPrintInterval;

            IsOpen = true;
        }

        public async Task Apply()
        {
            try
            {
                // When disabled, 0 is sent in place of the typed interval. For example, disabled
                // with 30 sends 0.
                var response = await _timingServiceClient.UpdateAutoPrintSettings(_sessionId, AutoPrintEnabled ? AutoPrintInterval : (short)0);
                // The flyout closes only on success. A failed response or an exception leaves it
                // open with the edited values.
                if (response.Success)
                {
                    IsOpen = false;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
