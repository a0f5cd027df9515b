/*
 * Shows the installed version and installation date, checks for a newer release, lists the
 * available releases and installs a chosen release once the user confirms. Show resets the state
 * and opens the flyout, then awaits CheckForUpdate and LoadReleases in that order. UpdateStatus
 * holds readable text and UpdateState holds a state key. _updateRelease keeps the release found by
 * the check, and InstallUpdate installs that release. Toggling ShowPreReleaseVersions reloads the
 * list without awaiting it. A confirmed install hands off to the updater and shuts the application
 * down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Properties;
using Privenex.Updater;
using Caliburn.Micro;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Shell.Flyouts
{
    public class ReleaseInfoFlyoutViewModel : FlyoutBaseViewModel, IReleaseInfoFlyoutViewModel
    {
        private readonly IUpdateProcessor _updateProcessor;
        private readonly IDialog _dialog;
        private readonly ITimingSettings _timingSettings;
        private readonly ILogger _logger;
        private DateTime _installationDate;
        private Version _installedVersion;
        private string _installedVersionString;
        private string _updateStatus;
        private string _updateState;
        private bool _showInstallUpdate;
        private bool _canInstallUpdate;
        /// <summary>
        /// Holds the release found by the last check whose version text differs from the installed
        /// one. It is null otherwise and is reset at the start of every check.
        /// </summary>
        private Release _updateRelease;
        private bool _showPreReleaseVersions;
        private string _privateReleasesMessage;
        public ReleaseInfoFlyoutViewModel(IUpdateProcessor updateProcessor, IDialog dialog, ITimingSettings timingSettings,
            ILogger logger) : base("ReleaseInfo", "Release Info")
        {
            _updateProcessor = updateProcessor;
            _dialog = dialog;
            _timingSettings = timingSettings;
            _logger = logger;
            AvailableReleases = new BindableCollection<Release>();
        }

        public async Task Show()
        {
            var (installedVersion, installationDate) = _updateProcessor.GetCurrentInstallationInformation();
            InstalledVersion = installedVersion;
            InstalledVersionString = installedVersion.ToString();
            InstallationDate = installationDate;
            UpdateStatus = "Checking for updates";
            UpdateState = "Checking";
            ShowInstallUpdate = false;
            CanInstallUpdate = false;
            // Assigning this property runs its setter, which starts an unawaited LoadReleases with
            // the already-set InstalledVersion. Show then loads the list again after the update
            // check.
            ShowPreReleaseVersions = false;
            // The message is an empty string when private releases are not shown.
            PrivateReleasesMessage = _timingSettings.ShowPrivateReleases ? "Showing private releases" : "";
            IsOpen = true;
            await CheckForUpdate();
            await LoadReleases(InstalledVersion);
        }

        private async Task LoadReleases(Version installedVersion)
        {
            // The list is cleared first so it shows only the result of this fetch. If FindReleases
            // throws, the list stays empty.
            AvailableReleases.Clear();
            try
            {
                var releases = await _updateProcessor.FindReleases(installedVersion, ShowPreReleaseVersions, _timingSettings.ShowPrivateReleases);
                // Releases are listed newest first by CreatedAt.
                AvailableReleases.AddRange(releases.OrderByDescending(r => r.CreatedAt));
            }
            catch (Exception)
            {
            }
        }
        public IObservableCollection<Release> AvailableReleases { get; }
        public DateTime InstallationDate
        {
            get { return _installationDate; }
            set { Set(ref _installationDate, value); }
        }
        public Version InstalledVersion
        {
            get { return _installedVersion; }
            set { Set(ref _installedVersion, value); }
        }
        public string InstalledVersionString
        {
            get { return _installedVersionString; }
            set { Set(ref _installedVersionString, value); }
        }
        public string UpdateStatus
        {
            get { return _updateStatus; }
            set { Set(ref _updateStatus, value); }
        }
        public string UpdateState
        {
            get { return _updateState; }
            set { Set(ref _updateState, value); }
        }
        public bool ShowPreReleaseVersions
        {
            get
            {
                return _showPreReleaseVersions;
            }
            set
            {
                Set(ref _showPreReleaseVersions, value);
                // Every assignment reloads the list with the current filter, even if the value did
                // not change. The task is not awaited and is handed to NotAwaited together with
                // the logger.
                LoadReleases(InstalledVersion).NotAwaited(_logger);
            }
        }
        public string PrivateReleasesMessage
        {
            get { return _privateReleasesMessage; }
            set { Set(ref _privateReleasesMessage, value); }
        }
        private async Task CheckForUpdate()
        {
            try
            {
                // These are reset before the check so that a failed check, or one that finds
                // nothing, leaves the install controls hidden and no release stored.
                _updateRelease = null;
                ShowInstallUpdate = false;
                CanInstallUpdate = false;
                // The check runs on a thread-pool thread through Task.Run. The property updates
                // afterwards continue in this method.
                var updateRelease = await Task.Run(async () => await _updateProcessor.CheckForUpdates(_timingSettings.ShowPrivateReleases));
                // An update counts only when a release came back and its version text differs from
                // InstalledVersionString. A null release or an equal version reports up to date.
                if (updateRelease != null && updateRelease.Version != InstalledVersionString)
                {
                    _updateRelease = updateRelease;
                    UpdateStatus = $"Update available ({updateRelease.Version})";
                    UpdateState = "UpdateAvailable";
                    ShowInstallUpdate = true;
                    CanInstallUpdate = true;
                }
                else
                {
                    UpdateStatus = "Up to date";
                    UpdateState = "UpToDate";
                }
            }
            catch (AggregateException e)
            {
                // The AggregateException is unwrapped so that the status shows the underlying
                // error's message instead of the aggregate's message.
                var exception = e.Unwrap();
                UpdateStatus = $"Unable to check for update, {exception.Message}";
                UpdateState = "CheckFailed";

            }
            catch (Exception e)
            {
                UpdateStatus = $"Unable to check for update, {e.Message}";
                UpdateState = "CheckFailed";
            }
        }
        public async Task InstallUpdate()
        {
            // Installs the release stored by the last CheckForUpdate.
            await InstallRelease(_updateRelease);
        }
        public async Task InstallRelease(Release release)
        {
            try
            {
                if (await ConfirmInstallRelease(release))
                {
                    // Only runs after the user presses the affirmative button. The release and the
                    // configured updater path go to the update processor, and then the application
                    // exits with code 4.
                    _updateProcessor.InstallUpdate(release, Settings.Default.UpdaterPath);
                    System.Windows.Application.Current.Shutdown(4);
                }
            }
            catch (Exception)
            {
            }
        }
        private async Task<bool> ConfirmInstallRelease(Release release)
        {
            var title = "Confirm upgrade";
            var message = $"Are you sure you want to install version {release.Version}?  " +
                          $"NOTE: timing will be unavailable during the update";
            var dialogSettings = new MetroDialogSettings { AffirmativeButtonText = "Yes, install now", NegativeButtonText = "No, do not install now" };
            var result = await _dialog.ShowMessageAsync(title, message, MessageDialogStyle.AffirmativeAndNegative, dialogSettings);
            // Any result other than Affirmative, including the negative button, counts as a
            // refusal.
            return result == MessageDialogResult.Affirmative;
        }
        /// <summary>
        /// CheckForUpdate sets this together with ShowInstallUpdate, and both are true only when an
        /// update was found.
        /// </summary>
        public bool CanInstallUpdate
        {
            get { return _canInstallUpdate; }
            set { Set(ref _canInstallUpdate, value); }
        }
        public bool ShowInstallUpdate
        {
            get { return _showInstallUpdate; }
            set { Set(ref _showInstallUpdate, value); }
        }
    }
}
