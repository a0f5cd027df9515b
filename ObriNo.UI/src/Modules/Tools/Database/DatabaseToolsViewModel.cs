/*
 * A tools screen that backs up the database to a folder and restores it from a backup file, both
 * through the timing service. Both actions require a local service connection, a non-blank path
 * and no operation already running, and restore also needs the file to exist on disk. Setting
 * ShowProgress, BackupLocation or FileToRestore raises change notifications for CanBackup or
 * CanRestore, so bound controls recheck whether the action is allowed. Backup and Restore set
 * ShowProgress while they wait, turn the result or any exception into a message, and clear the
 * flag in a finally block. The browse methods fill the paths from Windows Forms dialogs.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Tools.Loops;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Tools;

namespace ObriNo.UI.Modules.Tools.Database
{
    public class DatabaseToolsViewModel : ScreenEx, IToolsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _backupLocation;
        private bool _showProgress;
        private string _backupMessage;
        private string _fileToRestore;
        private StatusMessage _restoreMessage;
        private bool _retainLocalSettings;

        public DatabaseToolsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            DisplayName = "Database";
        }

        public int Order
        {
            get
            {
                return 10;
            }
        }

        public bool Show
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Each read returns a new Subject, and nothing in this class pushes a value to it, so
        /// subscribers never receive a visibility change from this screen.
        /// </summary>
        public IObservable<bool> VisibilityChanged
        {
            get { return new System.Reactive.Subjects.Subject<bool>(); }
        }

        public bool ShowProgress
        {
            get { return _showProgress; }
            // Both CanBackup and CanRestore return false while progress is shown, so both are
            // re-raised here to block a second operation and to enable the buttons again
            // afterwards.
            set
            {
                Set(ref _showProgress, value, "ShowProgress");
                NotifyOfPropertyChange("CanBackup");
                NotifyOfPropertyChange("CanRestore");
            }
        }

        public string BackupLocation
        {
            get { return _backupLocation; }
            set
            {
                Set(ref _backupLocation, value, "BackupLocation");
                NotifyOfPropertyChange("CanBackup");
            }
        }

        public string BackupMessage
        {
            get { return _backupMessage; }
            set { Set(ref _backupMessage, value, "BackupMessage"); }
        }

        public string FileToRestore
        {
            get { return _fileToRestore; }
            set
            {
                Set(ref _fileToRestore, value, "FileToRestore");
                NotifyOfPropertyChange("CanRestore");
            }
        }

        public bool RetainLocalSettings
        {
            get { return _retainLocalSettings; }
            set { Set(ref _retainLocalSettings, value, "RetainLocalSettings"); }
        }

        public StatusMessage RestoreMessage
        {
            get { return _restoreMessage; }
            set { Set(ref _restoreMessage, value, "RestoreMessage"); }
        }

        /// <summary>
        /// These two read IsLocal from the client on every call and raise no change notification of
        /// their own.
        /// </summary>
        public bool ShowBackupNotAvailable
        {
            get { return !_timingServiceClient.IsLocal; }
        }

        public bool ShowRestoreOptions
        {
            get { return _timingServiceClient.IsLocal; }
        }

        /// <summary>
        /// With a local client, a location of only spaces gives false, and so does any location
        /// while a backup or restore is running.
        /// </summary>
        public bool CanBackup
        {
            get
            {
                return _timingServiceClient.IsLocal
                    && !String.IsNullOrWhiteSpace(BackupLocation)
                    && !ShowProgress;
            }
        }

        public async Task Backup()
        {
            // The progress flag is set before the await, so both Can properties are already false
            // while the call is in progress.
            ShowProgress = true;
            BackupMessage = "Backing up database, please wait";

            try
            {
                var result = await _timingServiceClient.Tools.BackupDatabase(BackupLocation);

                if (result.Success)
                {
                    BackupMessage = "Backup complete";
                }
                else
                {
                    BackupMessage = "Backup failed, " + result.Error;
                }
            }
            catch (Exception ex)
            {
                BackupMessage = "Backup failed, " + ex.Message;
            }
            finally
            {
                // Runs after success, failure and exceptions alike, so the actions always become
                // available again.
                ShowProgress = false;
            }
        }

        public bool CanRestore
        {
            get
            {
                // File.Exists is checked only when this is read, so a file deleted after selection
                // is not noticed until a notification causes a re-read.
                return _timingServiceClient.IsLocal
                    && !String.IsNullOrWhiteSpace(FileToRestore)
                    && System.IO.File.Exists(FileToRestore)
                    && !ShowProgress;
            }
        }

        public async Task Restore()
        {
            RestoreMessage = new StatusMessage("Restoring database, please wait", MessageSeverity.Info);
            ShowProgress = true;

            try
            {
                // RetainLocalSettings is passed through to the service unchanged.
                var result = await _timingServiceClient.Tools.RestoreDatabase(FileToRestore, RetainLocalSettings);

                if (result.Success)
                {
                    RestoreMessage = new StatusMessage("Restore complete", MessageSeverity.Info);
                }
                else
                {
                    // Failures use Error severity and progress or success uses Info, so the view
                    // can style the two differently.
                    RestoreMessage = new StatusMessage("Restore failed. " + result.Error, MessageSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                RestoreMessage = new StatusMessage("Restore failed. " + ex.Message, MessageSeverity.Error);
            }
            finally
            {
                ShowProgress = false;
            }
        }

        public void BrowseForBackupFolder()
        {
            // The dialog opens at the current location, and a cancel leaves BackupLocation
            // unchanged.
            var ofd = new FolderBrowserDialog {SelectedPath = BackupLocation};
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                BackupLocation = ofd.SelectedPath;
            }
        }

        public void BrowseForFileToRestore()
        {
            // Only .bak or .zip files can be picked, the chosen file must exist, and the current
            // selection is pre-filled.
            using (var ofd = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "Database backup|*.bak;*.zip",
                Multiselect = false,
                FileName = FileToRestore
            })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // Going through the property setter makes CanRestore re-evaluate for the new
                    // file.
                    FileToRestore = ofd.FileName;
                }
            }
        }
    }
}
