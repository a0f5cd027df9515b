/*
 * Window-level conductor that activates the startup screen on initialization and swaps its flyout
 * collection to match whichever item becomes active. It keeps the license and release-info
 * flyouts, plus any flyouts announced through the messenger, registered with a subscription to
 * their open state; opening one closes all others. Messenger events and update notifications are
 * marshalled to the dispatcher to drive the disconnected overlay and the update indicator, and
 * license changes refresh the license text properties. Closing runs a confirmation dialog whose
 * buttons depend on whether the timing service is local, the service-shutdown setting and whether
 * a running finish-loop decoder needs stopping.
 */
namespace ObriNo.UI.Shell
{
    using System;
    using System.Threading;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Threading.Tasks;

    using Caliburn.Micro;
    using MahApps.Metro.Controls.Dialogs;

    using Privenex.Updater;
    using ObriNo.Core;
    using ObriNo.Core.Extensions;
    using ObriNo.Core.Infrastructure;
    using ObriNo.Core.Infrastructure.Logging;
    using ObriNo.UI.Infrastructure;
    using ObriNo.UI.Messages;
    using ObriNo.UI.Modules.Startup;
    using ObriNo.UI.Shell.Flyouts;
    using ObriNoService.Client;
    using ObriNoService.Contracts.Notification;
    using Privenex.Licencing;

    /// <summary>
    /// Conductor&lt;object&gt; keeps a single active item, replaced by each ActivateItemAsync call.
    /// </summary>
    public class ShellViewModel : Conductor<object>, IShell
    {
        private readonly IServiceLocator _serviceLocator;
        private readonly IStartupViewModel _startupViewModel;
        private readonly IMessenger _messenger;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IMessagingService _messagingService;
        private readonly ISystemSettings _systemSettings;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IProcessMonitor _processMonitor;
        private readonly ILicenceServiceClient _license;
        private readonly ILogger _logger;
        private readonly ILicenseFlyoutViewModel _licenseFlyout;
        private readonly IReleaseInfoFlyoutViewModel _releaseInfoFlyout;
        private readonly IUpdateProcessor _updateProcessor;
        /// <summary>
        /// Pairs each registered flyout with its IsOpenStateChanged subscription so RemoveFlyout
        /// can dispose exactly that subscription.
        /// </summary>
        private readonly List<Tuple<IFlyoutBaseViewModel, IDisposable>> _registeredFlyouts = new List<Tuple<IFlyoutBaseViewModel, IDisposable>>();

        /// <summary>
        /// Replaced on every activation with the active item's own flyout collection or a new empty
        /// one.
        /// </summary>
        private IObservableCollection<IFlyoutBaseViewModel> _flyoutViewModels;
        /// <summary>
        /// Written by the finish-loop subscription and read once per close attempt in ConfirmClose.
        /// </summary>
        private bool _decoderRequiresStop = false;
        private bool _showDisconnectedOverlay;
        private string _licensedTo;
        private bool _updateAvailable;

        public ShellViewModel(IServiceLocator serviceLocator,
                              IStartupViewModel startupViewModel,
                              IMessenger messenger,
                              IDispatcherScheduler dispatcherScheduler,
                              IMessagingService messagingService,
                              ISystemSettings systemSettings,
                              ITimingServiceClient timingServiceClient,
                              IProcessMonitor processMonitor,
                              ILicenceServiceClient license,
                              ILogger logger,
                              ILicenseFlyoutViewModel licenseFlyout,
                              IReleaseInfoFlyoutViewModel releaseInfoFlyout,
                              IUpdateProcessor updateProcessor)
        {
            _serviceLocator = serviceLocator;
            _startupViewModel = startupViewModel;
            _messenger = messenger;
            _dispatcherScheduler = dispatcherScheduler;
            _messagingService = messagingService;
            _systemSettings = systemSettings;
            _timingServiceClient = timingServiceClient;
            _processMonitor = processMonitor;
            _license = license;
            _logger = logger;
            _licenseFlyout = licenseFlyout;
            _releaseInfoFlyout = releaseInfoFlyout;
            _updateProcessor = updateProcessor;

            // Subscribed in the constructor, so license changes refresh the bound license text
            // from the start.
            _license.LicenceStateChanged.Subscribe(x =>
                OnLicenseStatusChanged());
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            DisplayName = "ObriNo";
            // Each messenger stream is observed on the dispatcher because the handlers change
            // bound collections and properties.
            _messenger.Register<RegisterFlyout>().ObserveOn(_dispatcherScheduler).Subscribe(f => AddFlyout(f.FlyoutViewModel));
            _messenger.Register<UnregisterFlyout>().ObserveOn(_dispatcherScheduler).Subscribe(f => RemoveFlyout(f.FlyoutViewModel));
            _messenger.Register<ServerConnectionLost>().ObserveOn(_dispatcherScheduler).Subscribe(f => ShowDisconnectedOverlay = true);
            _messenger.Register<ServerConnectionRestored>().ObserveOn(_dispatcherScheduler).Subscribe(f => ShowDisconnectedOverlay = false);

            // Where(x => x) passes only transitions to connected, so SetupTimingSubscriptions runs
            // on each connect or reconnect.
            _timingServiceClient.ConnectionStateChanged.Where(x => x).Subscribe(x => SetupTimingSubscriptions());
            // A null update result means none is available, so UpdateAvailable goes false.
            _updateProcessor.UpdateAvailable.ObserveOn(_dispatcherScheduler).Subscribe(x => UpdateAvailable = x != null);

            // Both app-wide flyouts are registered before the startup screen activates, so they
            // can open from any screen.
            AddFlyout(_licenseFlyout);
            AddFlyout(_releaseInfoFlyout);

            // Goes through the ActivateItemAsync override, which also sets FlyoutViewModels for
            // the startup screen.
            ActivateItemAsync(_startupViewModel);
        }

        private void SetupTimingSubscriptions()
        {
            // Only a local service's finish loop drives the exit prompt. Remote connections leave
            // _decoderRequiresStop unchanged.
            if (_timingServiceClient.IsLocal)
            {
                // Each finish-loop event overwrites the flag: it is true only while the loop both
                // requires start/stop and is running, so a stopped loop clears it; events with no
                // loop or a non-finish loop are ignored.
                _timingServiceClient.LoopStateChanged
                    .Where(l => l.Loop != null && l.Loop.IsFinish)
                    .Subscribe(l => _decoderRequiresStop = l.Loop.RequiresStartStop && l.Loop.Running);
            }
        }

        private void OnLicenseStatusChanged()
        {
            // Names are passed as strings, so they must match the LicenseState and LicenseStatus
            // property names exactly.
            NotifyOfPropertyChange("LicenseState");
            NotifyOfPropertyChange("LicenseStatus");

            // Shows the holder's name when the licence is valid, otherwise the status text.
            LicensedTo = _license.IsLicenceValid ? _license.LicenceName : _license.LicenceStatus;
        }

        public string LicenseStatus
        {
            get
            {
                if (!_license.IsLicenceValid)
                    return _license.LicenceStatus;

                // Expiry before today plus one month gives the warning text: an expiry 20 days
                // away shows "License will expire on …", while one 45 days away shows the holder
                // and expiry.
                if (_license.LicenceExpiration < DateTime.Today.AddMonths(1))
                    return String.Format("License will expire on {0:dd-MMM-yy}", _license.LicenceExpiration);
                else
                    return String.Format("Licensed to {0}\nExpiry {1:dd-MMM-yy}", _license.LicenceName,
                        _license.LicenceExpiration);
            }
        }

        public string LicenseState
        {
            get
            {
                // Same one-month threshold as LicenseStatus, reduced to one of three fixed
                // strings.
                if (!_license.IsLicenceValid)
                    return "Invalid";
                else if (_license.LicenceExpiration < DateTime.Today.AddMonths(1))
                    return "SoonToExpire";
                else
                    return "Valid";
            }
        }

        public string LicensedTo
        {
            get { return _licensedTo; }
            private set
            {
                _licensedTo = value;
                NotifyOfPropertyChange("LicensedTo");
            }
        }

        public void ShowLicenseInfo()
        {
            _licenseFlyout.Show();
        }

        public void ShowReleaseInfo(System.Windows.Input.MouseButtonEventArgs args)
        {
            // Only a double-click opens the release info flyout; single clicks are ignored.
            if(args.ClickCount == 2)
                _releaseInfoFlyout.Show();
        }

        public bool UpdateAvailable
        {
            get
            {
                return _updateAvailable;
            }
            set
            {
                _updateAvailable = value;
                NotifyOfPropertyChange("UpdateAvailable");
            }
        }

        private void AddFlyout(IFlyoutBaseViewModel flyoutViewModel)
        {
            try
            {
                // Flyouts are compared by reference, so registering the same instance twice leaves
                // one subscription.
                if (!_registeredFlyouts.Any(x => x.Item1 == flyoutViewModel))
                {
                    // Every open-state change of this flyout is routed to ShowHideFlyout until
                    // RemoveFlyout disposes the subscription.
                    var subscription = flyoutViewModel.IsOpenStateChanged.Subscribe(x => ShowHideFlyout(flyoutViewModel, x));
                    _registeredFlyouts.Add(Tuple.Create(flyoutViewModel, subscription));
                }
            }
            catch(Exception ex)
            {
                // Failures are logged as warnings and not rethrown, so a bad flyout does not break
                // the messenger subscription.
                _logger.Warn("Error adding flyout", ex);
            }
        }

        private void RemoveFlyout(IFlyoutBaseViewModel flyoutViewModel)
        {
            try
            {
                var found = _registeredFlyouts.FirstOrDefault(f => f.Item1 == flyoutViewModel);
                if (found != null)
                {
                    // The flyout leaves the visible collection before its subscription is disposed
                    // and its registration removed.
                    if (FlyoutViewModels.Contains(found.Item1))
                        FlyoutViewModels.Remove(found.Item1);

                    found.Item2.Dispose();
                    _registeredFlyouts.Remove(found);
                }
            }
            catch(Exception ex)
            {
                _logger.Warn("Error removing flyout", ex);
            }
        }

        private void ShowHideFlyout(IFlyoutBaseViewModel flyoutViewModel, bool isOpen)
        {
            // Close events change nothing here; the collection is only rebuilt when a flyout
            // opens.
            if (isOpen)
            {
                _logger.Info("Showing flyout " + flyoutViewModel.GetType().Name + " [" + flyoutViewModel.Header + "]");

                if (!FlyoutViewModels.Contains(flyoutViewModel))
                {
                    // Keeps at most one visible flyout: each one already shown is marked closed
                    // and removed before the new one is added.
                    while (FlyoutViewModels.Count > 0)
                    {
                        FlyoutViewModels[0].IsOpen = false; // MVVM breach...
                        FlyoutViewModels.RemoveAt(0);
                    }

                    FlyoutViewModels.Add(flyoutViewModel);
                }
            }
        }

        /// <summary>
        /// For IHasFlyouts items the shell shares the item's own collection, so ShowHideFlyout
        /// edits that item's flyouts; other items get a fresh empty collection.
        /// </summary>
        public override async Task ActivateItemAsync(object item, CancellationToken cancellationToken = default)
        {
            await base.ActivateItemAsync(item, cancellationToken);

            var flyoutContainer = item as IHasFlyouts;
            if (flyoutContainer == null)
                FlyoutViewModels = new BindableCollection<IFlyoutBaseViewModel>();
            else
                FlyoutViewModels = flyoutContainer.Flyouts;
        }

        public void ActivateItem<T>()
        {
            // Resolves T from the root resolution context and activates it without awaiting.
            var service = _serviceLocator.RootResolutionContext.Resolve<T>();
            ActivateItemAsync(service);
        }

        public void DoClose()
        {
            // TryCloseAsync runs CanCloseAsync, which shows the confirmation dialog before the
            // window closes.
            TryCloseAsync();
        }

        protected override void OnViewAttached(object view, object context)
        {
            // The as-cast hands null to the messaging service if the view is not a MetroWindow.
            _messagingService.SetMainWindow(view as MahApps.Metro.Controls.MetroWindow);
            base.OnViewAttached(view, context);
        }

        public override async Task<bool> CanCloseAsync(CancellationToken cancellationToken = default)
        {
            var canClose = await base.CanCloseAsync(cancellationToken);
            // The && short-circuits, so the dialog only appears when the base conductor already
            // allows closing.
            return canClose && await ConfirmClose();
        }

        private async Task<bool> ConfirmClose()
        {
            // Read once, so the decoder state seen when the dialog opens decides both the buttons
            // and the follow-up.
            bool askToStopDecoder = _decoderRequiresStop;

            // Local service set to AskOnExit: "exit" is affirmative, "exit and shut down service"
            // is negative and shuts the service down, and any other result cancels. The decoder
            // flag is not consulted here.
            if (_timingServiceClient.IsLocal && _systemSettings.ServiceShutdownBehaviour == ServiceShutdownBehaviour.AskOnExit)
            {
                var result = await _messagingService.ShowConfirmationDialog("Confirm exit",
                    "Are you sure you want to exit?",
                    "exit", "exit and shut down service", "cancel");
                switch (result)
                {
                    case MessageDialogResult.Negative:
                        _processMonitor.ShutDown();
                        return true;
                    case MessageDialogResult.Affirmative:
                        return true;
                    default:
                        return false;
                }
            }
            else
            {
                // In both dialogs below, the second button, cancel, maps to Negative.
                MessageDialogResult result;
                if (askToStopDecoder)
                {
                    result = await _messagingService.ShowConfirmationDialog("Confirm exit",
                        "Are you sure you want to exit?", 
                        "exit and STOP decoder", "cancel", "exit leaving decoder running");
                }
                else
                {
                    result = await _messagingService.ShowConfirmationDialog("Confirm exit",
                        "Are you sure you want to exit?", 
                        "exit", "cancel", null);
                }

                // Negative (cancel) is the only result that aborts; any other result, including
                // the third "exit leaving decoder running", goes on to close.
                if (result == MessageDialogResult.Negative)
                {
                    return false;
                }
                else if (result == MessageDialogResult.Affirmative && askToStopDecoder)
                {
                    // Only the affirmative "exit and STOP decoder" choice ends timing, with
                    // arguments 0 and true; closing continues whatever the result.
                    var stopResult = await _timingServiceClient.EndTimingForEvent(0, true);
                    var stopped = stopResult.Success;
                }

                // For a local service set to ShutDown, the service stops after any non-cancel
                // choice.
                if (_timingServiceClient.IsLocal && _systemSettings.ServiceShutdownBehaviour == ServiceShutdownBehaviour.ShutDown)
                {
                    _processMonitor.ShutDown();
                }
                return true;
            }
        }

        /// <summary>
        /// Private setter: only ActivateItemAsync replaces the collection, raising a change so the
        /// view rebinds.
        /// </summary>
        public IObservableCollection<IFlyoutBaseViewModel> FlyoutViewModels
        {
            get { return _flyoutViewModels; }
            private set
            {
                _flyoutViewModels = value;
                NotifyOfPropertyChange("FlyoutViewModels");
            }
        }

        /// <summary>
        /// Set true on ServerConnectionLost and false on ServerConnectionRestored messages, both on
        /// the dispatcher.
        /// </summary>
        public bool ShowDisconnectedOverlay
        {
            get { return _showDisconnectedOverlay; }
            set
            {
                _showDisconnectedOverlay = value;
                NotifyOfPropertyChange(() => ShowDisconnectedOverlay);
            }
        }
    }
}
