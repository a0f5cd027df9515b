/*
 * Notifications module that collects update notices, keeps the module icon's counts in step with
 * them and shows the selected notice's detail screen. Construction wires three sources.
 * Display-state events for a connected, enabled Driver Notification display trigger an eflag
 * version check. Releases from the update processor are moved onto the dispatcher and replace any
 * earlier software-update notice. A background task starts the software update check. Any change
 * to the collection, or to an entry's unread state, recomputes the icon's unread count and
 * important flag. Selecting a notice makes it the only selected entry and activates its detail
 * screen, while clearing the selection closes the active screen.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Contracts.Notification;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using Privenex.Updater;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Notification
{
    public class NotificationsModuleViewModel : Conductor<ScreenEx>, IModule
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IUpdateProcessor _updateProcessor;
        private readonly ILogger _logger;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ITimingSettings _timingSettings;
        private readonly NotificationsIconViewModel _iconViewModel;
        /// <summary>
        /// Connection details of the last display that was checked, so a reconnect reporting the
        /// same details does not query the eflag version again.
        /// </summary>
        private string _lastEflagCheckConnectionDetails;
        private Models.NotificationViewModelBase _selectedNotification;
        private IResolutionContext _resolutionContext;

        public NotificationsModuleViewModel(
            ITimingServiceClient timingServiceClient,
            IUpdateProcessor updateProcessor,
            ILogger logger,
            IDispatcherScheduler dispatcherScheduler,
            IServiceLocator serviceLocator,
            ITimingSettings timingSettings
        )
        {
            _timingServiceClient = timingServiceClient;
            _updateProcessor = updateProcessor;
            _logger = logger;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _iconViewModel = new NotificationsIconViewModel();

            Notifications = new BindableCollection<Models.NotificationViewModelBase>();
            // Covers adds and removes; read-state changes of existing entries arrive separately
            // through StateChanged.
            Notifications.CollectionChanged += (sender, args) => ResetIconCounts();

            // Runs after Notifications exists because the handlers add to it as soon as they fire.
            InitializeSubscriptions();
        }

        public string Name => "Notifications";
        public object Icon => _iconViewModel;

        public int Order => 150;

        public IObservableCollection<Models.NotificationViewModelBase> Notifications { get; }

        public Models.NotificationViewModelBase SelectedNotification
        {
            get
            {
                return _selectedNotification;
            }
            set
            {
                _selectedNotification = value;
                NotifyOfPropertyChange("SelectedNotification");

                // Every entry is updated, so afterwards exactly one entry, or none when value is
                // null, is flagged; flagging also clears that entry's IsNew.
                foreach (var n in Notifications)
                {
                    n.ItemSelected = n == value;
                }

                if (value != null)
                {
                    // Not awaited, so the setter returns while activation proceeds.
                    ActivateItemAsync(value.DetailViewModel);
                }
                else if (ActiveItem != null)
                {
                    // The true argument asks Caliburn.Micro to close the screen, not just
                    // deactivate it.
                    DeactivateItemAsync(ActiveItem, true);
                }
            }
        }

        private void InitializeSubscriptions()
        {
            // No ObserveOn here, so the check runs on whatever thread raises the event; only the
            // software-update stream is moved to the dispatcher.
            _timingServiceClient.DisplayStateChanged
                .Where(d => d.Type == "Driver Notification" && d.Enabled && d.NewState == "connected").Subscribe(
                    async d => await CheckForEflagUpdate(d));

            // Null releases are dropped, and ObserveOn makes the collection change on the
            // dispatcher thread.
            _updateProcessor.UpdateAvailable.Where(r => r != null).ObserveOn(_dispatcherScheduler).Subscribe(
                OnSoftwareUpdateAvailable);

            // Fire and forget; failures are caught and logged inside CheckForSoftwareUpdate.
            Task.Run(async () => { await CheckForSoftwareUpdate(); });
        }

        private void StateChanged(Models.NotificationViewModelBase notification)
        {
            ResetIconCounts();
        }

        private void ResetIconCounts()
        {
            // Only unread entries count. For example, three notices with one read and one of the
            // two unread marked important give a count of 2 and an important flag of true.
            var newNotifications = Notifications.Where(n => n.IsNew).ToList();
            _iconViewModel.NumberOfNotifications = newNotifications.Count;
            _iconViewModel.HasImportantNotification = newNotifications.Any(n => n.IsImportant);
        }

        private async Task CheckForEflagUpdate(DisplayStateChanged displayInfo)
        {
            try
            {
                // An existing eflag notice, found by this title, blocks further checks while it
                // remains in the list.
                var notificationExists = Notifications.Any(n => n.Title == "Eflag software update available");
                if (!notificationExists && displayInfo.ConnectionDetails != _lastEflagCheckConnectionDetails)
                {
                    var response = await _timingServiceClient.DriverNotification.CheckEflagVersion();
                    if (response.Success && response.UpdateAvailable)
                    {
                        Notifications.Add(new EflagUpdateAvailableNotificationViewModel(
                            response.CurrentVersion, response.AvailableVersion, response.Address, response.OS,
                            response.DisplaySize, _timingServiceClient, StateChanged));
                    }

                    // Recorded even when no update is available or the response reports failure,
                    // so the same connection is not checked twice; a thrown exception skips this
                    // line, so the next event retries.
                    _lastEflagCheckConnectionDetails = displayInfo.ConnectionDetails;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task CheckForSoftwareUpdate()
        {
            try
            {
                // The setting decides whether private releases are included in the check.
                await _updateProcessor.CheckForUpdates(_timingSettings.ShowPrivateReleases);
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking for software update", ex);
            }
        }

        private void OnSoftwareUpdateAvailable(Release release)
        {
            try
            {
                // Copied to a list before removal so the collection is not changed while it is
                // being enumerated; afterwards at most one software-update notice remains.
                var previousSoftwareUpdates = Notifications.OfType<Models.SoftwareUpdateAvailableNotificationViewModel>().ToList();
                foreach (var previousSoftwareUpdate in previousSoftwareUpdates)
                {
                    Notifications.Remove(previousSoftwareUpdate);
                }

                // Triggers ResetIconCounts through CollectionChanged; the new notice starts unread
                // and important.
                Notifications.Add(new Models.SoftwareUpdateAvailableNotificationViewModel(release, StateChanged, _resolutionContext));
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding software update notification", ex);
            }
        }
    }
}
