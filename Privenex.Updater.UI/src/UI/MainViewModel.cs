/*
 * Drives the updater window. ParseCommandLineArgs must run first: it validates the arguments,
 * creates the Updater and picks the download folder. Process then runs the download, the optional
 * release notes, the optional uninstall and the install in that order. Each stage is an observable
 * of percentages from the Updater, subscribed on the thread pool and observed on the injected
 * scheduler, and a TaskCompletionSource turns it into an awaitable Task. Error and IsComplete
 * control whether Close and Launch are enabled, so their setters raise CanExecuteChanged on those
 * commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using ObriNo.Core.Infrastructure.Logging;
using Privenex.Updater.UI.Infrastructure;

namespace Privenex.Updater.UI {
    public class MainViewModel: System.ComponentModel.INotifyPropertyChanged {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private readonly IScheduler _scheduler;
        private readonly ILogger _logger;
        private Updater _updater;
        private string _error;
        private int _percentComplete;
        private string _progressText;
        private string _headerText;
        private string _upgradingText;
        private bool _isComplete;
        private readonly RelayCommand _closeCommand;
        private readonly Action _closeAction;
        private readonly RelayCommand _launchCommand;
        private readonly RelayCommand _showReleaseNotesCommand;

        /// <summary>
        /// Every stage's progress callbacks are marshalled onto the injected scheduler. Close
        /// becomes available once IsComplete is true, and Launch also needs Error to be blank and
        /// the updater to report a non-blank install location.
        /// </summary>
        public MainViewModel(IScheduler scheduler) {
            _scheduler = scheduler;
            _logger = Log4NetLogger.LoggerFor<MainViewModel>();
            _closeAction = () => { Application.Current.Shutdown(0); };
            _closeCommand = new RelayCommand(_closeAction, () => IsComplete);
            _launchCommand = new RelayCommand(LaunchApp, () => IsComplete && string.IsNullOrWhiteSpace(Error) && !string.IsNullOrWhiteSpace(_updater.GetInstallLocation()));
            _showReleaseNotesCommand = new RelayCommand(ShowAppReleaseNotes, () => !string.IsNullOrWhiteSpace(ReleaseNotePath));
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the downloaded notes with the program
        /// associated with the file's type.
        /// </summary>
        private void ShowAppReleaseNotes() {
            System.Diagnostics.Process.Start(new ProcessStartInfo(ReleaseNotePath) {UseShellExecute = true});
        }

        /// <summary>
        /// Combines install location, app directory and app name, so "C:\Apps", "Client" and
        /// "client.exe" give "C:\Apps\Client\client.exe". The process is started by app name with
        /// that folder as its working directory. The window shuts down only after the start call
        /// returns, and a missing file sets Error instead.
        /// </summary>
        private void LaunchApp() {
            string installLocation = _updater.GetInstallLocation();
            if (string.IsNullOrWhiteSpace(installLocation)) {
                Error = "Unable to launch - launch directory is null";
                return;
            }
            string appDir = _updater.GetAppDir();
            string appName = _updater.GetAppName();
            string executable = Path.Combine(installLocation, appDir, appName);
            if (File.Exists(executable)) {
                ProcessStartInfo startInfo = new ProcessStartInfo() {FileName = appName, WorkingDirectory = Path.Combine(installLocation, appDir), UseShellExecute = true, LoadUserProfile = true};
                System.Diagnostics.Process.Start(startInfo);
                _closeAction();
            }
            else {
                Error = $"Unable to launch - file [{executable}]not found";
            }
        }

        public ICommand Close => _closeCommand;

        public ICommand Launch => _launchCommand;

        public ICommand ShowReleaseNotes => _showReleaseNotesCommand;

        /// <summary>
        /// Re-evaluates Close and Launch, because Launch stays disabled while any error text is
        /// present.
        /// </summary>
        public string Error {
            get { return _error; }
            set {
                _error = value;
                OnPropertyChanged();
                _closeCommand.RaiseCanExecuteChanged();
                _launchCommand.RaiseCanExecuteChanged();
            }
        }

        public int PercentComplete {
            get { return _percentComplete; }
            set
            {
                _percentComplete = value;
                OnPropertyChanged();
            }
        }

        public string UpgradingText {
            get { return _upgradingText; }
            set
            {
                _upgradingText = value;
                OnPropertyChanged();
            }
        }

        public string HeaderText {
            get { return _headerText; }
            set
            {
                _headerText = value;
                OnPropertyChanged();
            }
        }

        public string ProgressText {
            get { return _progressText; }
            set
            {
                _progressText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Process sets this to false on entry and to true on each way out, so Close stays disabled
        /// while an update runs.
        /// </summary>
        public bool IsComplete {
            get { return _isComplete; }
            set
            {
                _isComplete = value;
                OnPropertyChanged();
                _closeCommand.RaiseCanExecuteChanged();
                _launchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The release-notes command is enabled only while this path is non-blank.
        /// </summary>
        public string ReleaseNotePath {
            get { return _releaseNotePath; }
            set
            {
                _releaseNotePath = value;
                _showReleaseNotesCommand.RaiseCanExecuteChanged();
                OnPropertyChanged();
            }
        }

        private string _fileName;
        private string _md5Hash;
        private string _version;
        private string _releaseNotesUrl;
        private string _releaseNotePath;

        /// <summary>
        /// Built under the user's application-data folder, with one subfolder for each application
        /// type.
        /// </summary>
        private DirectoryInfo DownloadDir { get; set; }

        /// <summary>
        /// Needs at least four arguments: the application type (matched case-insensitively), the
        /// installer file name, the MD5 hash and the version, plus an optional fifth release-notes
        /// URL. A validation failure sets Error and returns before _updater is created. When the
        /// updater reports that admin rights are needed, ElevationRequiredException is thrown after
        /// every field has been set.
        /// </summary>
        public void ParseCommandLineArgs(string[] args) {
            if (args.Length < 4) {
                Error = "Incorrect arguments - usage Update.exe ApplicationType InstallerFilename MD5 Version [releaseNoteUrl]";
                return;
            }
            if (!Enum.TryParse(args[0], true, out ApplicationType applicationType)) {
                Error = $"Unknown application type {args[0]}";
                return;
            }
            UpgradingText = $"Upgrading {(applicationType == ApplicationType.Cloud ? "ObriNo" : "Aplha Scanning")}";
            _updater = new Updater(applicationType, Log4NetLogger.LoggerFor<Updater>());
            _fileName = args[1];
            _md5Hash = args[2];
            _version = args[3];
            if (args.Length > 4) {
                _releaseNotesUrl = args[4];
            }
            DownloadDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ObriNo\updates", applicationType.ToString()));
            if (_updater.AdminPrivilegesRequired()) {
                throw new ElevationRequiredException();
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stages run strictly in sequence. A download failure sets Error and returns at once.
        /// Uninstall and install failures also go to Error, and both paths still end with
        /// IsComplete set to true. The 500 ms pauses keep the 100% state on screen briefly before
        /// the next stage begins.
        /// </summary>
        public async Task Process() {
            IsComplete = false;
            bool downloadSuccess;
            try {
                downloadSuccess = await DownloadFile();
                if (downloadSuccess) {
                    await DownloadReleaseNotes();
                }
                await Task.Delay(500);
            }
            catch (Exception x) {
                Error = $"There was an error downloading the file: {x.Message}";
                IsComplete = true;
                return;
            }
            if (downloadSuccess) {
                try {
                    if (await UninstallIfNeeded()) {
                        await Task.Delay(500);
                    }
                    await Install();
                }
                catch (Exception x) {
                    Error = x.Message;
                }
            }
            IsComplete = true;
        }

        /// <summary>
        /// Each value the stream pushes is a percentage shown in ProgressText and PercentComplete.
        /// An error faults the returned task. Completion forces the display to 100% and completes
        /// the task with true.
        /// </summary>
        private Task<bool> DownloadFile() {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            HeaderText = "Downloading files";
            _updater.Download(_fileName, _md5Hash).SubscribeOn(ThreadPoolScheduler.Instance).ObserveOn(_scheduler).Subscribe(
                pc => {
                    ProgressText = $"Downloading {pc}%";
                    PercentComplete = pc;
                },
                tcs.SetException,
                () => {
                    ProgressText = "Downloading 100%";
                    PercentComplete = 100;
                    tcs.SetResult(true);
                });
            return tcs.Task;
        }

        /// <summary>
        /// A blank or missing URL clears ReleaseNotePath, which disables the release-notes command;
        /// otherwise the path holds what the updater returns.
        /// </summary>
        private async Task DownloadReleaseNotes() {
            if (!string.IsNullOrWhiteSpace(_releaseNotesUrl)) {
                ReleaseNotePath = await _updater.DownloadReleaseNotes(_releaseNotesUrl, _version);
            } else {
                ReleaseNotePath = null;
            }
        }

        /// <summary>
        /// The result is true only if the stream emitted at least one progress value before
        /// completing. An empty stream therefore yields false, and Process skips the pause that
        /// follows.
        /// </summary>
        private Task<bool> UninstallIfNeeded() {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            HeaderText = "Uninstalling previous version";
            bool uninstallStarted = false;
            _updater.UninstallIfNeeded(_fileName).SubscribeOn(ThreadPoolScheduler.Instance).ObserveOn(_scheduler).Subscribe(
                pc => {
                    uninstallStarted = true;
                    ProgressText = $"Uninstalling {pc}%";
                    PercentComplete = pc;
                },
                tcs.SetException,
                () => {
                    ProgressText = "Uninstalling 100%";
                    PercentComplete = 100;
                    tcs.SetResult(uninstallStarted);
                });
            return tcs.Task;
        }

        /// <summary>
        /// The try block catches exceptions thrown while building or subscribing to the install
        /// stream, logs them and faults the task. TrySetException does not throw if the task has
        /// already finished. Errors the stream emits later fault the task through OnError without
        /// being logged here.
        /// </summary>
        private Task<bool> Install() {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            HeaderText = "Installing update";
            try {
                _updater.Install(_fileName).SubscribeOn(ThreadPoolScheduler.Instance).ObserveOn(_scheduler).Subscribe(
                    pc => {
                        ProgressText = $"Installing {pc}%";
                        PercentComplete = pc;
                    },
                    tcs.SetException,
                    () => {
                        HeaderText = "Installation complete";
                        ProgressText = "Installing 100%";
                        PercentComplete = 100;
                        tcs.SetResult(true);
                    });
            }
            catch (Exception x) {
                _logger.Error("Installation failed", x);
                tcs.TrySetException(x);
            }
            return tcs.Task;
        }
    }
}
