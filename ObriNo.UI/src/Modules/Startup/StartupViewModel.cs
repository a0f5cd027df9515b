/*
 * Runs the startup sequence and turns each step into bindable state for the startup screen. The
 * steps are: check the local licence, offer any pending update, then connect to a timing service.
 * The service is either launched locally through the process monitor, or chosen from servers found
 * by network discovery. InitializeApp drives the steps and returns early when the licence is
 * invalid or an update was accepted. OnActivate, Continue and RetryLicenceValidation all re-enter
 * it. Every connection path ends in TryConnectToServer, which retries and then calls StartApp to
 * load settings and ask the parent shell for the main or first-run view. ShowProgress is derived
 * from two private flags, so each change to them is followed by an explicit property-change
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Privenex.Licencing;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Infrastructure.ServiceDiscovery;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Shell;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls.Dialogs;
using Environment = System.Environment;

namespace ObriNo.UI.Modules.Startup
{
    public class StartupViewModel : ScreenEx, IStartupViewModel
    {
        private readonly ILicenceServiceClient _licenseServiceClient;
        private readonly ILogger _logger;
        private readonly IProcessMonitor _processMonitor;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;
        private readonly ISystemSettings _uiSettings;

        private readonly IServiceDiscoveryClient _serviceDiscoveryClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly Privenex.Updater.IUpdateProcessor _updateProcessor;
        private readonly Core.UI.Infrastructure.IDialog _dialog;

        /// <summary>
        /// Stores the dependencies and sets the initial screen state: licence panel and upgrade
        /// panel hidden, status text "Starting", and an empty option list ready for
        /// GetConnectionMode to fill.
        /// </summary>
        public StartupViewModel(ILicenceServiceClient licenseServiceClient, ILogger logger, IProcessMonitor processMonitor, ITimingServiceClient timingServiceClient, ITimingSettings timingSettings, ISystemSettings uiSettings, IServiceDiscoveryClient serviceDiscoveryClient, IDispatcherScheduler dispatcherScheduler, Privenex.Updater.IUpdateProcessor updateProcessor, Core.UI.Infrastructure.IDialog dialog)
        {
            _licenseServiceClient = licenseServiceClient;
            _logger = logger;
            _processMonitor = processMonitor;
            _timingServiceClient = timingServiceClient;
            _timingSettings = timingSettings;
            _uiSettings = uiSettings;
            _serviceDiscoveryClient = serviceDiscoveryClient;
            _dispatcherScheduler = dispatcherScheduler;
            _updateProcessor = updateProcessor;
            _dialog = dialog;

            IsLicenseInvalid = false;
            ShowUpgradePanel = false;
            Message = "Starting";
            ServerOptions = new BindableCollection<IServerOptionViewModel>();
            LocalVersion = GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// One selectable timing source. Its command connects only when the versions agree;
        /// otherwise it calls the upgrade action with the server and app versions.
        /// </summary>
        public class ServerOptionViewModel : NotifyObject, IServerOptionViewModel
        {
            private readonly Action _connectAction;
            private readonly Action<string, string> _upgradeAction;

            public ServerOptionViewModel(Action connectAction, Action<string, string> upgradeAction, string connectionText, string serverName, string address, string version)
            {
                _connectAction = connectAction;
                _upgradeAction = upgradeAction;
                Command = new RelayCommand(Connect);
                ConnectionText = connectionText;
                ServerName = serverName;
                Address = address;
                ServerVersion = version;
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                VersionMatch = string.IsNullOrWhiteSpace(version) || AppVersion == version;
            }

            private void Connect()
            {
                if (!VersionMatch)
                {
                    _upgradeAction(ServerVersion, AppVersion);
                }
                else
                {
                    _connectAction();
                }
            }

            public ICommand Command { get; }
            public string ConnectionText { get; }
            public string ServerName { get; }
            public string Address { get; }
            public bool VersionMatch { get; }
            public string ServerVersion { get; }
            public string AppVersion { get; }
        }

        /// <summary>
        /// Option for a typed-in address. Its command is enabled only while Address is non-blank,
        /// and VersionMatch is always true, so it never routes to an upgrade.
        /// </summary>
        public class ManualConnectionServerOptionViewModel : NotifyObject, IServerOptionViewModel
        {
            private readonly Action _connectAction;
            private readonly Func<bool> _canExecute;
            private readonly RelayCommand _command;
            private string _address;

            public ManualConnectionServerOptionViewModel(Action<string> connectAction)
            {
                // Address is read when the command runs, not when the object is built, so the
                // latest typed value is what gets passed on.
                _connectAction = () => connectAction(Address);
                _canExecute = () => !string.IsNullOrWhiteSpace(Address);
                _command = new RelayCommand(_connectAction, _canExecute);
            }

            public ICommand Command => _command;

            public string Address
            {
                get => _address;
                set
                {
                    Set(ref _address, value);
                    // Re-queries the can-execute check after every edit, so the button enables as
                    // soon as a non-blank address is typed.
                    _command.RaiseCanExecuteChanged();
                }
            }

            public bool VersionMatch => true;
        }

        public IObservableCollection<IServerOptionViewModel> ServerOptions { get; private set; }


        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                NotifyOfPropertyChange(() => Message);
            }
        }

        public bool ShowUpgradePanel { get => _showUpgradePanel; set => Set(ref _showUpgradePanel, value); }
        public string UpgradeMessage { get => _upgradeMessage; set => Set(ref _upgradeMessage, value); }
        public string UpgradeErrorMessage { get => _upgradeErrorMessage; set => Set(ref _upgradeErrorMessage, value); }
        public bool ShowVersionMismatchPanel { get => _showVersionMismatchPanel; set => Set(ref _showVersionMismatchPanel, value); }
        public string VersionMismatchMessage { get => _versionMismatchMessage; set => Set(ref _versionMismatchMessage, value); }
        public string InstallButtonText { get => _installButtonText; set => Set(ref _installButtonText, value); }
        public bool CanInstallUpdate { get => _canInstallUpdate; set => Set(ref _canInstallUpdate, value); }

        /// <summary>
        /// Disables both buttons while the updater installs ServerVersion, the value ShowUpgrade
        /// recorded. On success the app shuts down. On any exception the error is shown and both
        /// buttons are re-enabled so the user can retry or cancel.
        /// </summary>
        public async Task InstallUpdate()
        {
            CanInstallUpdate = false;
            CanCancelUpdate = false;
            UpgradeErrorMessage = null;

            try
            {
                await _updateProcessor.InstallSpecificVersion(ServerVersion, Properties.Settings.Default.UpdaterPath);
                Exit();
            }
            catch (Exception ex)
            {
                UpgradeErrorMessage = "Unable to install update: " + ex.Message;
                CanInstallUpdate = true;
                CanCancelUpdate = true;
            }
        }

        public bool CanCancelUpdate { get => _canCancelUpdate; set => Set(ref _canCancelUpdate, value); }

        /// <summary>
        /// Hides the upgrade panel and disables its buttons; only a later ShowUpgrade call enables
        /// them again.
        /// </summary>
        public void CancelUpdate()
        {
            ShowUpgradePanel = false;
            CanInstallUpdate = false;
            CanCancelUpdate = false;
        }

        public void CancelUpdateWithVersionMismatch()
        {
            ShowVersionMismatchPanel = false;
        }

        private string ServerVersion { get; set; }
        private string LocalVersion { get; set; }

        /// <summary>
        /// Reached from an option whose version differs from this app's. It records serverVersion
        /// so that InstallUpdate installs exactly the version the server runs.
        /// </summary>
        private void ShowUpgrade(string serverVersion, string appVersion)
        {
            ShowUpgradePanel = true;
            UpgradeErrorMessage = null;
            UpgradeMessage = $"The timing computer is running a different software version ({serverVersion}) to this computer ({appVersion})." +
                             "You need to update this computer before you can connect.";

            InstallButtonText = $"Install v{serverVersion} now";
            ServerVersion = serverVersion;

            CanInstallUpdate = true;
            CanCancelUpdate = true;
        }

        /// <summary>
        /// Used for servers whose discovery reply has the version "UNKNOWN". Because there is no
        /// version to install, it shows the mismatch panel instead of the upgrade panel.
        /// </summary>
        private void ShowUnknownServerVersion(string appVersion)
        {
            ShowUpgradePanel = false;
            ShowVersionMismatchPanel = true;
            VersionMismatchMessage = "Unable to determine the software version running on the timing computer." + Environment.NewLine +
                                     "Please ensure it is running version" + appVersion + ", then re-try";
        }


        /// <summary>
        /// Initialization is started without being awaited, so activation returns at once. The task
        /// is handed to NotAwaited together with the logger.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            InitializeApp().NotAwaited(_logger);
        }

        /// <summary>
        /// The sequence is licence, then update, then connection. If the licence is invalid, it
        /// stops and leaves the licence panel for the user. Any exception from these steps is
        /// logged as fatal and shown in StartupMessage.
        /// </summary>
        private async Task InitializeApp()
        {
            try
            {
                var ok = await Task.Run(async () => await ValidateLicense());
                if (!ok)
                {
                    return;
                }

                // The update check runs on the thread pool. It is true only when the user agreed
                // to install, in which case the app exits instead of connecting.
                bool shutdown = await Task.Run(CheckForUpdate);
                if (shutdown)
                {
                    // Shutdown is requested and the connection setup below is skipped so the
                    // updater can run.
                    Exit();
                    return;
                }

                await SetupTimingServerConnection();
            }
            catch (Exception ex)
            {
                _logger.Fatal("Unable to start application.", ex);
                StartupMessage = "Startup failed. " + ex.Message;
            }
        }

        /// <summary>
        /// Used both after the user accepts an update and after a specific version installs
        /// successfully.
        /// </summary>
        private void Exit()
        {
            App.Current.Shutdown(4);
        }

        /// <summary>
        /// In Ask mode the user picks from discovered servers. Any other mode goes straight to the
        /// local service.
        /// </summary>
        private async Task SetupTimingServerConnection()
        {
            if (_uiSettings.ServerConnectionMode == ServerConnectionMode.Ask)
            {
                GetConnectionMode();
            }
            else
            {
                await UseLocalTiming();
            }
        }

        /// <summary>
        /// Task.Run with a void method completes once ConnectToLocalTimingService returns. That
        /// happens after it subscribes and attaches, not when the connection is made.
        /// </summary>
        public async Task UseLocalTiming()
        {
            await Task.Run(ConnectToLocalTimingService);
        }

        /// <summary>
        /// The async overload of Task.Run unwraps the inner task, so this completes only after all
        /// retry attempts have finished.
        /// </summary>
        public async Task ConnectToRemoteTiming(string serverAddress)
        {
            await Task.Run(() => ConnectToRemoteTimingService(serverAddress));
        }

        /// <summary>
        /// Rebuilds the option list: a local option first, then one option for each remote server
        /// found on the active IPv4 networks. Rescan calls it again.
        /// </summary>
        private void GetConnectionMode()
        {
            // These adapters give both handlers the (serverVersion, appVersion) shape that
            // ServerOptionViewModel expects. The unknown-version variant ignores the server
            // version.
            Action<string, string> showUnknownVersion = (serverVersion, appVersion) => ShowUnknownServerVersion(appVersion);
            Action<string, string> showUpgrade = (serverVersion, appVersion) => ShowUpgrade(serverVersion, appVersion);

            Message = "Searching for available timing computers";
            _searchingForTimingComputers = true;
            NotifyOfPropertyChange(() => ShowProgress);

            ShowConnectionPanel = true;

            // Collects an (address, mask) pair for each IPv4, non-loopback unicast address on
            // every interface that is up. For example, a machine with two connected adapters
            // yields two pairs, each searched separately.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Select(x => x.GetIPProperties())
                .SelectMany(i => i.UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                .Select(ua => Tuple.Create(ua.Address, ua.IPv4Mask))
                .ToList();

            // Captured by the local option's action and by the discovery callbacks. Once the local
            // option is chosen, later discoveries are no longer added and the "none found" message
            // is suppressed.
            bool selected = false;

            ShowRescan = false;
            ShowNetworkHint = false;
            ServerOptions.Clear();
            // The local option has an empty address and version, so VersionMatch is true and
            // ShowUpgrade is never reached from it. The completion check below uses the blank
            // address to tell it apart from remote options.
            ServerOptions.Add(new ServerOptionViewModel(() =>
                {
                    selected = true;
                    ConnectToLocalTimingService();
                }, ShowUpgrade, "Run timing on this computer", string.Empty, string.Empty, string.Empty));

            // Starts one discovery per collected address (port 18594, five-second window) and
            // merges them into one stream. Replies marked local are dropped, and results move onto
            // the dispatcher so ServerOptions is only changed on the UI thread. With no addresses,
            // the merged stream completes at once and goes straight to the completion handler.
            addresses
                .Select(ad => _serviceDiscoveryClient.Discover(ad.Item1, ad.Item2, 18594, TimeSpan.FromSeconds(5)))
                .Merge()
                .Where(a => !a.IsLocal)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(sd =>
                {
                    try
                    {
                        var hostName = sd.HostName;
                        var addr = sd.IpAddress;

                        // A server is skipped if an option with the same IP text already exists,
                        // so a server that answers on two interfaces is listed once.
                        if (!selected && !sd.IsLocal && ServerOptions.All(o => o.Address != sd.IpAddress.ToString()))
                        {
                            // "UNKNOWN" is non-blank and differs from the app version, so
                            // VersionMatch is false, and selecting such a server always opens the
                            // unknown-version panel instead of connecting.
                            var showUpgradeAction = sd.Version != "UNKNOWN" ? showUpgrade : showUnknownVersion;
                            // addr is captured for each server. The async lambda is passed as a
                            // plain Action, so the command returns without waiting for the
                            // connection.
                            ServerOptions.Add(new ServerOptionViewModel(async () => await ConnectToRemoteTiming(addr.ToString()), showUpgradeAction, "Connect to timing on", $"{hostName} ({sd.IpAddress})", sd.IpAddress.ToString(), sd.Version));
                            Message = "Please select timing option";
                        }
                    }
                    catch (Exception)
                    {

                    }
                }, () =>
                    {
                        // Runs when every discovery sequence has completed. If nothing was chosen
                        // and no option has an address (only the local one is listed), the network
                        // hint and rescan button appear. The searching flag is cleared in every
                        // case.
                        if (!selected)
                        {
                            var any = ServerOptions.Any(x => !string.IsNullOrWhiteSpace(x.Address));
                            if (!any)
                            {
                                Message = "No other timing computers found.";
                                ShowNetworkHint = true;
                                ShowRescan = true;
                            }
                        }

                        _searchingForTimingComputers = false;
                        NotifyOfPropertyChange(()=>ShowProgress);
                    }
                            );


        }

        private static Tuple<string, List<string>> GetHostName(string addr)
        {
            try
            {
                var entry = Dns.GetHostEntry(addr);
                return Tuple.Create(entry.HostName, entry.AddressList.Select(x => x.ToString()).ToList());
            }
            catch (Exception)
            {
                return Tuple.Create(addr, new List<string> { addr });
            }
        }

        public bool ShowConnectionPanel { get => _showConnectionPanel; set => Set(ref _showConnectionPanel, value); }
        
        /// <summary>
        /// Called only after a successful connection. A settings-load failure is caught inside
        /// LoadTimingSettings, so view selection still goes ahead.
        /// </summary>
        private async Task StartApp()
        {
            await LoadTimingSettings();

            if (CheckForFirstRun())
            {
                ShowFirstTimeSetup();
            }
            else
            {
                ShowAppView();
            }
        }

        private bool CheckForFirstRun()
        {
            // A first-run setup is offered only when connected to the local service; a remote
            // connection always opens the main view.
            return _timingServiceClient.IsLocal && _timingSettings.IsfirstRun;
        }

        private async Task LoadTimingSettings()
        {
            _logger.Info("Loading settings");
            StartupMessage = "Loading settings";
            try
            {
                await _timingSettings.Load();
                _logger.Info("Settings loaded");
            }
            catch (Exception ex)
            {
                _logger.Fatal("Unable to looad settings.", ex);
                StartupMessage = "Failed to load settings. " + ex.Message;
            }
        }

        private void ShowAppView()
        {
            _logger.Info("Startup: Building main view");
            StartupMessage = "Loading modules";
            // If the parent is not a ShellViewModel, no view is activated and the screen stays on
            // the startup message.
            if (Parent is ShellViewModel shell)
            {
                shell.ActivateItem<IAppViewModel>();
            }
        }

        private void ShowFirstTimeSetup()
        {
            _logger.Info("Startup: Building first tine run view");
            StartupMessage = "Loading modules";
            if (Parent is ShellViewModel shell)
            {
                shell.ActivateItem<FirstTimeSetupViewModel>();
            }
        }

        /// <summary>
        /// Clears any previous licence result before validating, so a retry starts from a blank
        /// panel. CanRetry is true only for network errors, which is what makes the retry button
        /// appear.
        /// </summary>
        private async Task<bool> ValidateLicense()
        {
            ShowImportedLicenseInvalid = false;
            ShowImportedLicenseValid = false;
            IsLicenseInvalid = false;
            LicenseError = string.Empty;

            _logger.Info("Startup: Validating license");
            Message = "Validating license";

            var (ok, message, isNetworkError) = await _licenseServiceClient.ValidateLocalLicence();
            IsLicenseInvalid = !ok;
            LicenseError = message;
            CanRetry = isNetworkError;

            // Clearing Message on failure leaves the licence panel as the only feedback.
            if (!ok)
            {
                Message = null;
            }

            return ok;
        }

        /// <summary>
        /// Shows a yes/no dialog only when a release is available. It returns true only for the
        /// affirmative answer, after asking the updater to install, so the caller exits.
        /// </summary>
        private async Task<bool> CheckForUpdate()
        {
            var (isReleaseAvailable, release) = _updateProcessor.IsReleaseAvailable();
            if (isReleaseAvailable)
            {
                var title = "Update available";
                var message = $"There is an update available (v{release.Version}, {release.CreatedAt:dd-MMM-yyyy}).{Environment.NewLine}Do you wish to install it now (timing will be unavailable during the update)?";

                var mySettings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes, install now",
                    NegativeButtonText = "No, install later"
                };

                var result = await _dialog.ShowMessageAsync(title, message, MessageDialogStyle.AffirmativeAndNegative, mySettings);
                var installNow = result == MessageDialogResult.Affirmative;
                if (installNow)
                {
                    _updateProcessor.InstallUpdate(release, Properties.Settings.Default.UpdaterPath);
                }

                return installNow;
            }

            return false;
        }
        

        public string AccessCode { get => _accessCode; set => Set(ref _accessCode, value); }
        /// <summary>
        /// Shows the valid panel and licensee name on success, or the error text on failure. It
        /// does not continue startup; Continue does that.
        /// </summary>
        public async Task RedeemAccessCode()
        {
            var (ok, message) = await _licenseServiceClient.RedeemAccessCode(AccessCode);
            if (ok)
            {
                ShowImportedLicenseValid = true;
                ShowImportedLicenseInvalid = false;
                LicensedTo = _licenseServiceClient.LicenceName;
            }
            else
            {
                ShowImportedLicenseInvalid = true;
                AccessCodeError = message;
            }
        }


        /// <summary>
        /// Re-runs the whole sequence from licence validation, so a newly redeemed code is checked
        /// before anything else happens.
        /// </summary>
        public async Task Continue()
        {
            await InitializeApp();
        }

        public bool ShowImportedLicenseInvalid { get => _showImportedLicenseInvalid; set => Set(ref _showImportedLicenseInvalid, value); }
        public string AccessCodeError { get => _accessCodeError; set => Set(ref _accessCodeError, value); }
        public string LicensedTo { get => _licensedTo; set => Set(ref _licensedTo, value); }
        public bool ShowImportedLicenseValid { get => _showImportedLicenseValid; set => Set(ref _showImportedLicenseValid, value); }
        /// <summary>
        /// Derived from two plain fields whose assignments do not notify, so every place that
        /// changes them raises this property explicitly.
        /// </summary>
        public bool ShowProgress => _searchingForTimingComputers || _connecting;
        /// <summary>
        /// Backed by _showRetry, which is separate from CanRetry: this one is for rescanning for
        /// servers, the other for retrying licence validation.
        /// </summary>
        public bool ShowRescan { get => _showRetry; set => Set(ref _showRetry, value); }

        public bool ShowNetworkHint { get => _showNetworkHint; set => Set(ref _showNetworkHint, value); }

        public void Rescan()
        {
            GetConnectionMode();
        }

        public string StartupMessage { get => _startupMessage; set => Set(ref _startupMessage, value); }

        /// <summary>
        /// Clears the searching flag and sets the connecting flag so the progress indicator stays
        /// on. Passing false for isLocal makes each failed attempt visible in StartupMessage.
        /// </summary>
        private async Task ConnectToRemoteTimingService(string address)
        {
            Message = $"Attempting to connect to {address}";
            _connecting = true;
            _searchingForTimingComputers = false;
            NotifyOfPropertyChange(() => ShowProgress);
            await TryConnectToServer(async () => await _timingServiceClient.ConnectTo(address, 15000), false);
        }

        private void ConnectToLocalTimingService()
        {
            _connecting = true;
            _searchingForTimingComputers = false;
            NotifyOfPropertyChange(() => ShowProgress);

            // The default path is relative, so GetFullPath resolves it against the current
            // directory. Any "{config}" placeholder is replaced with "Release" first.
            var path = (Properties.Settings.Default.ServicePath ?? "..\\ObriNoService\\").Replace("{config}", "Release");
            ShowConnectionPanel = false;
            var directory = System.IO.Path.GetFullPath(path);
            var executable = System.IO.Path.Combine(directory, "ObriNoService.exe");
            _logger.InfoFormat("Startup: Connecting to timing service ({0})", executable);

            Message = "Starting timing, please wait";

            // Subscribed before Attach so no startup messages or state changes from the launched
            // service are missed.
            _processMonitor.StartupMessages
                .DistinctUntilChanged()
                .Subscribe(OnMessageReceived);
            // Only the first Started or StartupFailed state is handled, because Take(1) ends the
            // subscription. On Started, the retrying connect runs with isLocal true.
            _processMonitor.StateChanged
                .Where(s => s == ProcessState.Started || s == ProcessState.StartupFailed)
                .Take(1)
                .Subscribe(async state =>
                {
                    if (state == ProcessState.Started)
                    {
                        StartupMessage = "Connecting to server";
                        await TryConnectToServer(async () => await _timingServiceClient.ConnectToLocal(), true);
                        _logger.Info("Startup: Server connected");
                    }
                    else
                    {
                        Message = "Startup failed. ";

                        _logger.Info("Startup: Server startup failed");
                        _connecting = false;
                        NotifyOfPropertyChange(() => ShowProgress);
                    }
                });

            _logger.InfoFormat("Startup: Connecting to timing service ({0})", executable);
            // Attaching happens last, after both subscriptions are in place.
            _processMonitor.Attach("ObriNoService.exe", directory);
        }

        /// <summary>
        /// Shows "Database upgrade complete" only if "Upgrading database" was seen earlier; every
        /// other message is shown as it arrives. The flag is never reset here.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            if (message == "Upgrading database")
            {
                _upgradingDb = true;
            }
            else if (message == "Database upgrade complete" && !_upgradingDb)
            {
                return;
            }

            StartupMessage = message;
        }

        /// <summary>
        /// Tries up to 20 times with 2.5 seconds between tries, then either starts the app or
        /// reports failure and turns progress off. If every try fails, the delay also runs after
        /// the twentieth try (attempt becomes 21 first), giving 20 waits, 50 seconds in total.
        /// </summary>
        private async Task TryConnectToServer(Func<Task<bool>> connectionMethod, bool isLocal)
        {
            ShowConnectionPanel = false;
            var attempt = 1;
            var connected = false;

            // An exception or a false result advances the counter and waits before the next
            // attempt.
            while (attempt <= 20 && !connected)
            {
                try
                {
                    _logger.Info("Connection attempt " + attempt);
                    connected = await connectionMethod();
                }
                catch (Exception ex)
                {
                    // For the local service only the log records the failure, leaving the
                    // service's own startup messages on screen. A false result without an
                    // exception updates neither.
                    if (!isLocal)
                    {
                        StartupMessage = $"Connection attempt {attempt} failed, retrying...";
                    }
                    _logger.Warn($"Conntection attempt {attempt} failed.", ex);
                }

                if (!connected)
                {
                    attempt++;
                    await Task.Delay(2500);
                }
            }
            
            if (!connected)
            {
                _logger.Fatal("Unable to connect to timing server.");
                StartupMessage = "Startup failed. Unable to connect to timing server.";
                _connecting = false;
                NotifyOfPropertyChange(() => ShowProgress);
            }
            else
            {
                _logger.Info("Connected to timing server, starting application.");
                await StartApp();
            }
        }

        #region License


        private bool _isLicenseInvalid;
        private string _licenseError;
        private string _message;
        private string _accessCode;
        private bool _showImportedLicenseInvalid;
        private bool _showImportedLicenseValid;
        private string _licensedTo;
        private bool _showConnectionPanel;
        private string _startupMessage;
        /// <summary>
        /// These two fields together drive ShowProgress.
        /// </summary>
        private bool _searchingForTimingComputers;
        private bool _connecting = false;
        private bool _upgradingDb = false;
        private bool _showUpgradePanel;
        private string _upgradeMessage;
        private string _installButtonText;
        private bool _canInstallUpdate;
        private bool _canCancelUpdate;
        private string _upgradeErrorMessage;
        private string _accessCodeError;
        private bool _canRetry;
        private bool _showRetry;
        private bool _showVersionMismatchPanel;
        private string _versionMismatchMessage;
        private bool _showNetworkHint;

        public bool IsLicenseInvalid
        {
            get => _isLicenseInvalid;
            set
            {
                _isLicenseInvalid = value;
                NotifyOfPropertyChange(() => IsLicenseInvalid);
            }
        }

        public string LicenseError
        {
            get => _licenseError;
            set
            {
                _licenseError = value;
                NotifyOfPropertyChange(() => LicenseError);
            }
        }

        /// <summary>
        /// ShowRetryLicenceValidation is derived from this value, so both change notifications are
        /// raised here.
        /// </summary>
        public bool CanRetry
        {
            get => _canRetry;
            set
            {
                Set(ref _canRetry, value);
                NotifyOfPropertyChange(() => ShowRetryLicenceValidation);
            }
        }

        public bool ShowRetryLicenceValidation => CanRetry;

        /// <summary>
        /// Re-runs the full startup sequence, not just the licence check.
        /// </summary>
        public Task RetryLicenceValidation() => InitializeApp();
        #endregion

        /// <summary>
        /// Both option types implement this. Address is what the duplicate check and the completion
        /// check read.
        /// </summary>
        public interface IServerOptionViewModel
        {
            string Address { get; }
            bool VersionMatch { get; }
        }
    }
}
