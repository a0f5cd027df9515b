/*
 * Backs a screen that sends an eflag update, for a chosen display size, to the timing service. The
 * constructor copies the reported versions, address and OS into bindable properties. It also puts
 * a placeholder in front of the supported sizes. Choosing any entry other than the placeholder
 * turns CanApplyUpdate on. ApplyUpdate turns the action off, sends the selected size through the
 * driver notification client and writes progress or the outcome into Message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Notification.Models
{
    public class EflagUpdateViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private static readonly string[] SupportedDisplaySizes = { "80x80", "96x96", "144x144", "160x120", "320x120", "512x260" };
        private Version _currentVersion;
        private Version _latestVersion;
        private string _address;
        private string _os;
        private string _selectedDisplaySize;
        private string _message;
        private bool _canApplyUpdate;

        public EflagUpdateViewModel(ITimingServiceClient timingServiceClient, Version currentVersion,
            Version latestVersion, string address, string os, string displaySize)
        {
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            Address = address;
            Os = os;
            _timingServiceClient = timingServiceClient;
            // The placeholder is always first, so the SelectedDisplaySize setter can compare
            // against DisplaySizes.First() to detect that nothing has been chosen.
            DisplaySizes = new[] {"<select display size>"}.Concat(SupportedDisplaySizes).ToArray();
            // Must come after DisplaySizes is assigned because the setter reads it. A null or
            // unrecognised size, such as "100x100", matches nothing, falls back to the placeholder
            // and leaves CanApplyUpdate false.
            SelectedDisplaySize = DisplaySizes.FirstOrDefault(x => x == displaySize) ?? DisplaySizes.FirstOrDefault();
        }

        public System.Collections.Generic.IEnumerable<string> DisplaySizes { get; }

        public System.Version CurrentVersion
        {
            get { return _currentVersion; }
            set { Set(ref _currentVersion, value); }
        }

        public System.Version LatestVersion
        {
            get { return _latestVersion; }
            set { Set(ref _latestVersion, value); }
        }

        public string Address
        {
            get { return _address; }
            set { Set(ref _address, value); }
        }

        public string Os
        {
            get { return _os; }
            set { Set(ref _os, value); }
        }

        public string SelectedDisplaySize
        {
            get { return _selectedDisplaySize; }
            set
            {
                Set(ref _selectedDisplaySize, value);
                // Recomputed on every assignment, so switching back to the placeholder turns the
                // apply action off again.
                CanApplyUpdate = value != DisplaySizes.First();
            }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public async Task ApplyUpdate()
        {
            try
            {
                // Turned off first so the update cannot be started again while this request is in
                // flight.
                CanApplyUpdate = false;
                Message = "Updating eflag, please wait...";
                var response = await _timingServiceClient.DriverNotification.UpdateEflag(SelectedDisplaySize);
                // A response that reports failure shows its Error text, while an exception shows
                // the exception message below; both use the same "Update failed" prefix.
                Message = response.Success ? "Update complete" : $"Update failed: {response.Error}";
            }
            catch (Exception ex)
            {
                Message = $"Update failed: {ex.Message}";
            }
            finally
            {
                // Turned back on whether the call succeeded, reported failure or threw.
                CanApplyUpdate = true;
            }
        }

        public bool CanApplyUpdate
        {
            get { return _canApplyUpdate; }
            set { Set(ref _canApplyUpdate, value); }
        }
    }
}
