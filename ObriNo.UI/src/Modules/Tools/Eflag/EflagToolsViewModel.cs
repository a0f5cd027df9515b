/*
 * Drives the eflag tools tab, which is shown only when the timing service reports an enabled
 * "Driver Notification" display whose connection details mention linux. The constructor subscribes
 * to display state changes filtered to that type before calling ResynchronizeDisplays, so the
 * handler is already listening when that call runs. Each matching state recomputes Show and
 * EflagInfo and, while shown, asks the service for the eflag version to build a fresh update view
 * model. RestartEflag and DownloadLogFiles clear EnableEflagTasks while they run and report
 * progress and outcome through Message. Their finally blocks turn the tasks back on, even when the
 * call fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Notification.Models;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tools.Eflag
{
    public class EflagToolsViewModel : ScreenEx, IToolsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private EflagUpdateViewModel _updateViewModel;
        private string _eflagInfo;
        private bool _enableEflagTasks;
        private string _message;
        private bool _show;
        /// <summary>
        /// Holds the display state subscription made in the constructor.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Pushes each actual change of Show to whoever observes VisibilityChanged.
        /// </summary>
        private readonly Subject<bool> _visibilityChanged = new Subject<bool>();

        public EflagToolsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            Show = false;

            DisplayName = "Eflag";

            // The type filter is an exact, case-sensitive string match, so other display types
            // never reach OnEflagStateChanged.
            _subscriptions.Add(_timingServiceClient.DisplayStateChanged.Where( d => d.Type == "Driver Notification").Subscribe(async d => await OnEflagStateChanged(d)));

            _timingServiceClient.ResynchronizeDisplays();
        }

        public int Order => 30;

        public bool Show
        {
            get => _show;
            set
            {
                // Set returns true only when the value really changes, so repeated states with the
                // same visibility emit nothing.
                if (Set(ref _show, value))
                {
                    _visibilityChanged.OnNext(value);
                }
            }
        }

        public IObservable<bool> VisibilityChanged => _visibilityChanged;

        private async Task OnEflagStateChanged(DisplayStateChanged displayState)
        {
            // Short-circuiting skips ToLower when details are null or blank. Example: Enabled true
            // with details "Linux box" gives true; Enabled true with null details gives false.
            Show = displayState.Enabled && !string.IsNullOrWhiteSpace(displayState.ConnectionDetails) && displayState.ConnectionDetails.ToLower().Contains("linux");
            EflagInfo = displayState.ConnectionDetails;

            // When hidden, or when the version check fails, UpdateViewModel keeps whatever it held
            // before.
            if (Show)
            {
                var updateCheckResponse = await _timingServiceClient.DriverNotification.CheckEflagVersion();

                if (updateCheckResponse.Success)
                {
                    UpdateViewModel = new EflagUpdateViewModel(_timingServiceClient, updateCheckResponse.CurrentVersion, updateCheckResponse.AvailableVersion, updateCheckResponse.Address, updateCheckResponse.OS, updateCheckResponse.DisplaySize);
                }
            }
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public string EflagInfo
        {
            get => _eflagInfo;
            set => Set(ref _eflagInfo, value);
        }

        public bool EnableEflagTasks
        {
            get => _enableEflagTasks;
            set => Set(ref _enableEflagTasks, value);
        }

        public EflagUpdateViewModel UpdateViewModel
        {
            get => _updateViewModel;
            set => Set(ref _updateViewModel, value);
        }

        public async Task RestartEflag()
        {
            try
            {
                EnableEflagTasks = false;
                // Clearing first forces a change notification even if the same text was already
                // showing, since Set only notifies on a change.
                Message = null;
                Message = "Restarting eflag, please wait";

                var restartResult = await _timingServiceClient.DriverNotification.RestartFflag();

                if (restartResult.Success)
                {
                    Message = "Eflag restarted";
                }
                else
                {
                    Message = "Error restarting, " + restartResult.Error;
                }
            }
            catch (Exception e)
            {
                Message = "Error restarting, " + e.Message;
            }
            finally
            {
                EnableEflagTasks = true;
            }
        }

        public async Task DownloadLogFiles()
        {
            try
            {
                EnableEflagTasks = false;
                Message = null;
                Message = "Downloading log files, please wait";

                var downloadResult = await _timingServiceClient.DriverNotification.DownloadEflagLogFiles();

                if (downloadResult.Success)
                {
                    Message = "Download complete";

                    // The returned path is opened through the shell, so the file or folder opens
                    // in its associated program.
                    if (!string.IsNullOrWhiteSpace(downloadResult.LogFilePath))
                    {
                        Process.Start(new ProcessStartInfo(downloadResult.LogFilePath) { UseShellExecute = true });
                    }
                }
                else
                {
                    Message = "Error downloading files, " + downloadResult.Error;
                }
            }
            catch (Exception e)
            {
                Message = "Error downloading files, " + e.Message;
            }
            finally
            {
                EnableEflagTasks = true;
            }
        }
    }
}
