/*
 * Keeps the shell's view of the timing server up to date: the connection status text, one view
 * model per loop, and one per display or status channel. All of it is driven by observable streams
 * from the timing service client. Activation subscribes to every stream on the dispatcher
 * scheduler, so the handlers change the bindable collections there, and then it asks the server
 * for loop and display state again. Loops are matched by loop id and displays by type: the first
 * event for a key creates the item and later events update it. A lost connection starts a retry
 * loop that reconnects and resynchronizes before the restored connection is announced through the
 * messenger.
 */
using System;
using System.Linq;
using ObriNo.Core;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using System.Reactive.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Messages;
using Caliburn.Micro;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Incidents;
using Action = System.Action;

namespace ObriNo.UI.Shell
{
    public class ServerStatusViewModel : ScreenEx, IServerStatusViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        private string _serverStatus;
        /// <summary>
        /// Holds the latest timing state. It is null until the first timing state event arrives,
        /// and each loop receives it on creation and on every update.
        /// </summary>
        private TimingState _currentTimingState;


        public ServerStatusViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler, ILogger logger, IMessenger messenger)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            _messenger = messenger;
            Loops = new BindableCollection<LoopViewModel>();
            Displays = new BindableCollection<DisplayViewModel>();
        }

        protected override async void OnActivate()
        {
            base.OnActivate();
            // Every stream is moved onto the dispatcher scheduler before its handler runs, so
            // Loops and Displays are changed only from that scheduler.
            _timingServiceClient.ConnectionStateChanged.ObserveOn(_dispatcherScheduler).Subscribe(OnConnectionStateChanged);
            _timingServiceClient.LoopStateChanged.ObserveOn(_dispatcherScheduler).Subscribe(x => OnLoopStateChanged(x.Loop));
            _timingServiceClient.DisplayStateChanged.ObserveOn(_dispatcherScheduler).Subscribe(OnDisplayStateChanged);
            // After the server reports a database restore, the loop and display state is requested
            // again.
            _timingServiceClient.DatabaseRestored.ObserveOn(_dispatcherScheduler).Subscribe(async x => await Resync());
            // Null events are dropped before the handler runs, because the handler reads a member
            // of the event without checking it.
            _timingServiceClient.TimingStateChanged.Where(x => x != null).ObserveOn(_dispatcherScheduler).Subscribe(x => OnTimingStateChanged(x));

            _timingServiceClient.Incidents.IncidentManagementConnected.ObserveOn(_dispatcherScheduler).Subscribe(x => OnIncidentManagementConnected(x.LastSync, x.LastMsgTime));
            _timingServiceClient.Incidents.IncidentManagementDisconnected.ObserveOn(_dispatcherScheduler).Subscribe(x => OnIncidentManagementDisconnected(x.Error));

            // Subscribing before resynchronizing means any state events the client raises during
            // the resync reach the handlers.
            await Resync();
        }

        private void OnTimingStateChanged(TimingStateChanged stateChanged)
        {
            _currentTimingState = stateChanged.TimingState;
            foreach (var loop in Loops)
            {
                loop.UpdateContextItems(_currentTimingState);
            }
        }

        /// <summary>
        /// Loops are requested before displays, one after the other. If the loop request throws,
        /// displays are not requested.
        /// </summary>
        private async Task Resync()
        {
            await _timingServiceClient.ResynchronizeLoops();
            await _timingServiceClient.ResynchronizeDisplays();
        }

        public IObservableCollection<LoopViewModel> Loops { get; private set; }
        public IObservableCollection<DisplayViewModel> Displays { get; private set; }
        
        /// <summary>
        /// Inserts or updates by LoopId. LoopCode and IsFinish are set only when the loop is first
        /// created, so later events do not change them. All other fields are overwritten on every
        /// event.
        /// </summary>
        private void OnLoopStateChanged(LoopInfo loopInfo)
        {
            var loop = Loops.FirstOrDefault(l => l.LoopId == loopInfo.LoopId);
            if (loop == null)
            {
                // The restart and start callbacks given here are the logging wrappers below, so a
                // failed decoder command never throws back into the loop view model.
                loop = new LoopViewModel(loopInfo.LoopId, RestartDecoder, StartDecoder)
                {
                    LoopCode = loopInfo.LoopCode,
                    IsFinish = loopInfo.IsFinish,
                };
                Loops.Add(loop);
            }
            loop.IsConnected = loopInfo.Connected;
            // Noise shows "-" when the loop is disconnected or reports no noise. For example,
            // connected with Noise 42 shows "42", while disconnected with Noise 42 still shows
            // "-".
            loop.Noise = !loopInfo.Connected || loopInfo.Noise == null ? "-" : loopInfo.Noise.ToString();
            loop.IsGpsConnected = loopInfo.GpsConnected;
            loop.IsGpsSynchronized = loopInfo.GpsSynchronised;
            loop.RequiresStartStop = loopInfo.RequiresStartStop;
            loop.Running = loopInfo.Running;
            loop.Status = GetStatus(loopInfo);
            loop.Quality = loopInfo.Quality;
            loop.ConnectionInfo = BuildConnectionInfo(loopInfo);
            // Context items are recomputed after the connection and running fields above change,
            // using the last timing state (possibly null).
            loop.UpdateContextItems(_currentTimingState);

            loop.HasLoopWarning = loopInfo.HasLoopWarning;
            loop.LoopWarning = loopInfo.LoopWarning;
        }

        /// <summary>
        /// The decoder start, restart and rmonitor refresh wrappers log any exception and swallow
        /// it, so the caller's task always completes normally.
        /// </summary>
        private async Task StartDecoder()
        {
            try
            {
                await _timingServiceClient.StartDecoders();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to start decoder", ex);
            }
        }

        private async Task RestartDecoder()
        {
            try
            {
                await _timingServiceClient.RestartDecoders();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to restart decoder", ex);
            }
        }

        private async Task RefreshRMonitor()
        {
            try
            {
                await _timingServiceClient.RefreshRMonitor();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to refresh rmonitor", ex);
            }
        }

        private static string BuildConnectionInfo(LoopInfo loop)
        {
            // Each decoder entry becomes a "key:value" line. For example, entries Port=5403 and
            // Fw=1.2 give "Port:5403", a newline, then "Fw:1.2". With no decoder info the text is
            // empty.
            var info = loop.DecoderInfo != null ? string.Join(Environment.NewLine, loop.DecoderInfo.Select(x => string.Format("{0}:{1}",x.Key, x.Value))) : String.Empty;
            // A disconnected decoder reports the error prefix whatever its quality, because this
            // check comes before the quality switch.
            if (!loop.Connected)
            {
                return string.Format("ERROR: Decoder not connected{0}{1}", Environment.NewLine, info);
            }
            switch (loop.Quality)
            {
                case LoopQualityInfo.Warning:
                    return string.Format("WARNING: High loop noise{0}{1}", Environment.NewLine, info);
                case LoopQualityInfo.Bad:
                    return string.Format("WARNING: Very high loop noise{0}{1}", Environment.NewLine, info);
                default:
                    return info;
            }
        }

        /// <summary>
        /// Checks are in priority order. For example, a connected, running loop with no loop
        /// warning and Quality Bad gives "Warning", but the same loop when disconnected gives
        /// "Disconnected".
        /// </summary>
        private static string GetStatus(LoopInfo loopInfo)
        {
            if (!loopInfo.Connected) return "Disconnected";
            if (!loopInfo.Running) return "Stopped";
            
            if (loopInfo.HasLoopWarning) return "LoopWarning";

            if (loopInfo.Quality == LoopQualityInfo.Bad || loopInfo.Quality == LoopQualityInfo.Warning) return "Warning";

            return "Running";
        }

        private void OnDisplayStateChanged(DisplayStateChanged d)
        {
            // Displays are matched by Type, so at most one view model per type is created here. An
            // event whose type is not listed below is ignored.
            var display = Displays.FirstOrDefault(l => l.Type == d.Type);
            if (display == null)
            {
                switch (d.Type)
                {
                    // A Web Publisher display is added even when its state is "disabled"; the
                    // three other listed types are skipped when disabled.
                    case "Web Publisher":
                        Displays.Add(new LiveTimingDisplayViewModel
                        {
                            Type = d.Type,
                            Name = d.Name,
                            State = d.NewState,
                            ConnectionDetails = d.ConnectionDetails,
                        });
                        break;

                    case "Single Line Display":
                        if (d.NewState != "disabled")
                            Displays.Add(new SingleLineLedDisplayViewModel(ShowClock)
                            {
                                Type = d.Type,
                                Name = d.Name,
                                State = d.NewState,
                                ConnectionDetails = d.ConnectionDetails,
                                LastError = d.LastError,
                            });
                        break;

                    case "Driver Notification":
                        if (d.NewState != "disabled")
                            Displays.Add(new EflagDisplayViewModel
                            {
                                Type = d.Type,
                                Name = d.Name,
                                State = d.NewState,
                                ConnectionDetails = d.ConnectionDetails,
                                LastError = d.LastError,
                            });
                        break;

                    case "RMonitor":
                        if (d.NewState != "disabled")
                        {
                            Displays.Add(new RMonitorDisplayViewModel(RefreshRMonitor)
                            {
                                Type = d.Type,
                                Name = d.Name,
                                State = d.NewState,
                                ConnectionDetails = d.ConnectionDetails,
                                LastError = d.LastError,
                            });
                        }
                        break;
                }
            }
            else
            {
                // Only these two types are removed when they become disabled. RMonitor and Web
                // Publisher items stay in the list with State "disabled".
                if ((display.Type == "Single Line Display" || display.Type == "Driver Notification") && d.NewState == "disabled")
                {
                    Displays.Remove(display);
                    return;
                }

                display.ConnectionDetails = d.ConnectionDetails;
                // The last error is shown only while the display is in the "errored" state and is
                // cleared on any other state.
                display.LastError = d.NewState == "errored" ? d.LastError : string.Empty;
                display.State = d.NewState;
            }
        }

        private void ShowClock()
        {
            _timingServiceClient.ShowClockOnLapCounter();
        }

        private void OnIncidentManagementConnected(DateTime? lastSync, DateTime? lastMsgTime)
        {
            var m = GetIncidentManagementModel();
            m.State = "connected";
            // Both times use the short time format and are joined by a space, and a missing value
            // leaves an empty part. For example, with only lastMsgTime set to 09:30 the text is "
            // Last message: 09:30".
            m.ConnectionDetails = (lastSync.HasValue ? $"Last Sync: {lastSync:t}" : "") + " " + (lastMsgTime.HasValue ? $"Last message: {lastMsgTime:t}" : "");
            m.LastError = "";
        }

        private void OnIncidentManagementDisconnected(string error)
        {
            var m = GetIncidentManagementModel();
            m.State = "disconnected";
            m.LastError = error;
        }

        /// <summary>
        /// There is a single incident management item in Displays. It is created lazily by the
        /// first connected or disconnected event and reused for every event after that.
        /// </summary>
        private IncidentManagementStatusViewModel GetIncidentManagementModel()
        {
            var existing = Displays.OfType<IncidentManagementStatusViewModel>().FirstOrDefault();
            if (existing != null)
                return existing;
            var newModel = new IncidentManagementStatusViewModel();
            Displays.Add(newModel);
            return newModel;
        }

        /// <summary>
        /// The status text changes before reconnecting starts. Each false event starts a separate
        /// TryReconnect loop.
        /// </summary>
        private void OnConnectionStateChanged(bool state)
        {
            ServerStatus = state ? "connected" : "disconnected";
            if (!state)
            {
                _logger.Warn("Server disconnected.  Attempting reconnect...");
                TryReconnect();
            }
        }

        /// <summary>
        /// Retries with no limit until both the reconnect and the resync succeed. Each step is
        /// given 15 seconds, and attempts are 2 seconds apart. Exceptions are logged and the next
        /// attempt follows.
        /// </summary>
        private async void TryReconnect()
        {
            int attempt = 1;
            bool connected = false;
            _messenger.Send(new ServerConnectionLost());
            while (!connected)
            {
                try
                {
                    _logger.InfoFormat("Trying to connect to server {0} (attempt {1}) ", _timingServiceClient.ServerAddress, attempt);
                    var connectTask = _timingServiceClient.Reconnect();
                    // WhenAny does not cancel the reconnect task. If the delay wins, that task
                    // keeps running while the next attempt starts another one.
                    await Task.WhenAny(connectTask, Task.Delay(15000));
                    // Result is read only after the task has completed. A faulted task throws here
                    // and is handled by the catch below, which counts it as a failed attempt.
                    if (connectTask.IsCompleted && connectTask.Result)
                    {
                        _logger.Info("Connected to server " + _timingServiceClient.ServerAddress);
                        _logger.Info("Attempting resync");
                        var resyncTask = _timingServiceClient.Resynchronize();
                        await Task.WhenAny(resyncTask, Task.Delay(15000));
                        if (resyncTask.IsCompleted && resyncTask.Result.Success)
                        {
                            connected = true;
                            _logger.Info("Sync completed");
                            _messenger.Send(new ServerConnectionRestored());
                            break;
                        }
                        // If the resync finished but reported failure, the server's error is
                        // logged; otherwise the timeout message is logged.
                        var error = resyncTask.IsCompleted ? resyncTask.Result.Error : "Resync timed out";
                        _logger.WarnFormat("Error syncing data with server. Error: {0}", error);
                    }
                    else
                    {
                        _logger.Info("Connection attempt timed out.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.WarnFormat("Error connecting to server {0}. {1}", _timingServiceClient.ServerAddress, ex.Message);
                }
                ++attempt;
                // Reached only after a failed attempt, because success breaks out of the loop
                // above.
                await Task.Delay(2000);
            }
            _logger.Info("Existing reconnect: connected = true ");
        }

        public string ServerStatus
        {
            get { return _serverStatus; }
            private set
            {
                // Setting the same text again raises no change notification. This setter only ever
                // receives the two literals above, so value is never null.
                if (value.Equals(_serverStatus)) return;
                _serverStatus = value;
                NotifyOfPropertyChange(() => ServerStatus);
            }
        }
    }
}
