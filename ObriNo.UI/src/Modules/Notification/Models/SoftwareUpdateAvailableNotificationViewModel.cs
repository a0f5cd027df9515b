/*
 * Defines the notification raised when a newer application release exists and the screen that
 * installs it. The notification builds its text from the release version and creation date. Each
 * time DetailViewModel is read, it resolves a SoftwareUpdateViewModel with the release passed as a
 * typed parameter. That screen shows the version and date and can open the local release notes
 * through the shell when a filename is set. After a Yes/No confirmation it hands the release and
 * the configured updater path to the update processor, then shuts the application down.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Properties;
using Privenex.Updater;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Modules.Notification.Models
{
    public class SoftwareUpdateAvailableNotificationViewModel : NotificationViewModelBase
    {
        private readonly Release _release;
        private readonly IResolutionContext _resolutionContext;

        public SoftwareUpdateAvailableNotificationViewModel(Release release, Action<NotificationViewModelBase> stateChanged, IResolutionContext resolutionContext)
            : base("Update available",
                $"A new version {release.Version}, {release.CreatedAt:dd-MMM-yyyy} is available", true,
                stateChanged)
        {
            _release = release;
            _resolutionContext = resolutionContext;
        }

        /// <summary>
        /// Resolved on every read, so each selection of this notification produces a fresh detail
        /// screen for the conductor to activate.
        /// </summary>
        public override ScreenEx DetailViewModel => _resolutionContext.Resolve<SoftwareUpdateViewModel>(new TypedParameter<Release>(_release));
    }

    public class SoftwareUpdateViewModel : ScreenEx
    {
        private readonly Release _release;
        private readonly IDialog _dialog;
        private readonly IUpdateProcessor _updateProcessor;


        public SoftwareUpdateViewModel(Release release, IDialog dialog, IUpdateProcessor updateProcessor)
        {
            _release = release;
            _dialog = dialog;
            _updateProcessor = updateProcessor;
        }

        public string ReleaseVersion => _release.Version;
        /// <summary>
        /// Uses numeric months, unlike the abbreviated month name in the notification text.
        /// </summary>
        public string ReleaseDate => _release.CreatedAt.ToString("dd-MM-yyyy");

        public bool ShowViewReleaseNotes
        {
            get
            {
                // Controls whether ViewReleaseNotes is offered; with no local filename there is
                // nothing to open.
                return !string.IsNullOrEmpty(_release.LocalReleaseNoteFilename);
            }
        }

        public void ViewReleaseNotes()
        {
            // UseShellExecute lets the shell open the file with whatever program is associated
            // with its type.
            Process.Start(new ProcessStartInfo(_release.LocalReleaseNoteFilename) { UseShellExecute = true });
        }

        public async Task InstallUpdate()
        {
            try
            {
                var title = "Confirm upgrade";
                var message =
                    "Are you sure you want to install this update?  NOTE: timing will be unavailable during the update";
                var mySettings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes, install now",
                    NegativeButtonText = "No, do not install now"
                };
                var result = await _dialog.ShowMessageAsync(title,
                    message,
                    MessageDialogStyle.AffirmativeAndNegative, mySettings);
                // Declining or dismissing the dialog leaves the application running and installs
                // nothing.
                if (result == MessageDialogResult.Affirmative)
                {
                    _updateProcessor.InstallUpdate(_release, Properties.Settings.Default.UpdaterPath);
                    // Reached only if InstallUpdate returns normally; if it throws, shutdown is
                    // skipped and the exception is swallowed below.
                    Exit();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Exit()
        {
            System.Windows.Application.Current.Shutdown(4);
        }
    }
}
