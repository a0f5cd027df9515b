/*
 * Wraps a timing-decoder SDK connection and exposes its data as Rx observables: passings, IO
 * events, passing triggers, loop triggers, device and loop status, loop and device configuration,
 * and system info. Subscribing to any of them lazily creates the SDK, a 100 ms message pump and
 * the MTA connection, stores the observer in a per-kind dictionary under a Guid token, and
 * attaches one SDK notify handler per kind. SDK callbacks are queued through _eventHook onto a
 * single EventLoopScheduler, so logging, gap detection and fan-out to observers run one at a time
 * on the same thread that pumps the SDK. When the last observer of a kind leaves, that handler is
 * cleared and the SDK subscription dropped. Connection state is published through a
 * BehaviorSubject, and a sync-done state arms a one-shot check that requests a resend when live
 * passing IDs skip ahead.
 */
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using MylapsSDK;
using MylapsSDK.Containers;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.NotifyHandlers;
using MylapsSDK.Objects;
using Loop = MylapsSDK.Objects.Loop;
using Passing = MylapsSDK.Objects.Passing;
using log4net;
using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.X2
{
    /// <summary>
    /// Holds one SDK and one MTA for its lifetime. Every observable it hands out shares them, and
    /// so do the live event-data object and the single event-loop thread.
    /// </summary>
    public class X2Connection : IX2Connection, IDisposable
    {
        private readonly ILogger _logger;
        private readonly ITimingSettings _timingSettings;

        /// <summary>
        /// Unix epoch; GetMissedPassings adds a RawTimeStamp's TimeSpan to it to get the UTC start
        /// of a resend.
        /// </summary>
        private readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Created once by GetConnection and kept until Dispose; most subscribe methods and
        /// property getters read it without a null check.
        /// </summary>
        private MTA _mta;
        private SDK _sdk;
        /// <summary>
        /// One live event-data object is shared by the passing, IO event, passing trigger, loop
        /// trigger, device status and loop status subscriptions; whichever subscribes first creates
        /// it.
        /// </summary>
        private EventData _liveData;

        /// <summary>
        /// Guards lazy creation of _sdk and _mta and the _connections list.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// One dedicated thread. SDK queue pumping and every action sent through _eventHook run
        /// here, in the order they were queued.
        /// </summary>
        private readonly EventLoopScheduler _eventLoop;
        /// <summary>
        /// Any thread can queue work with OnNext. The subscription made in the constructor runs the
        /// work on _eventLoop.
        /// </summary>
        private readonly Subject<Action> _eventHook;
        /// <summary>
        /// The 100 ms subscription that pumps the SDK message queue; Dispose ends it.
        /// </summary>
        private IDisposable _processTimer;

        private readonly ILog _decoderMessageLog;

        /// <summary>
        /// Serialises the subscribe and unsubscribe actions, which test and set the shared
        /// NotifyHandlers and create _liveData.
        /// </summary>
        private readonly object _subscriptionsLock = new object();
        /// <summary>
        /// Starts at false, and a BehaviorSubject replays its latest value, so a late subscriber
        /// learns the current state at once.
        /// </summary>
        private readonly BehaviorSubject<bool> _connectionObservers = new BehaviorSubject<bool>(false);

        /// <summary>
        /// Observers of each data kind, keyed by the token from CreateObservable. Each dictionary
        /// is locked on itself whenever it is read or written.
        /// </summary>
        private readonly Dictionary<Guid, IObserver<Passing>> _passingObservers = new Dictionary<Guid, IObserver<Passing>>();
        private readonly Dictionary<Guid, IObserver<IOEvent>> _auxEventObservers = new Dictionary<Guid, IObserver<IOEvent>>();
        private readonly Dictionary<Guid, IObserver<PassingTrigger>> _firstContactObservers = new Dictionary<Guid, IObserver<PassingTrigger>>();

        private readonly Dictionary<Guid, IObserver<TwoWayMessage>> _twoWayMessageObservers = new Dictionary<Guid, IObserver<TwoWayMessage>>();
        private readonly Dictionary<Guid, IObserver<DeviceStatus>> _deviceStatusObservers = new Dictionary<Guid, IObserver<DeviceStatus>>();
        private readonly Dictionary<Guid, IObserver<LoopStatus>> _loopStatusObservers = new Dictionary<Guid, IObserver<LoopStatus>>();

        private readonly Dictionary<Guid, IObserver<IEnumerable<Loop>>> _loopConfigurationObservers = new Dictionary<Guid, IObserver<IEnumerable<Loop>>>();
        private readonly Dictionary<Guid, IObserver<IEnumerable<Device>>> _deviceConfigurationObservers = new Dictionary<Guid, IObserver<IEnumerable<Device>>>();
        private readonly Dictionary<Guid, IObserver<SystemInfo>> _systemInfoObservers = new Dictionary<Guid, IObserver<SystemInfo>>();
        private readonly Dictionary<Guid, IObserver<LoopTrigger>> _loopTriggerObservers = new Dictionary<Guid, IObserver<LoopTrigger>>();

        /// <summary>
        /// Tokens added by GetConnection and removed by ReleaseConnection, both under
        /// _connectionLock.
        /// </summary>
        private readonly List<Guid> _connections = new List<Guid>();

        /// <summary>
        /// Looked up by LogDecoderStatus to put a loop ID on status log lines; a missing device is
        /// logged with loop -1.
        /// </summary>
        private Dictionary<long, Device> _devices = new Dictionary<long, Device>();

        /// <summary>
        /// Highest-ID passing from the last live batch. CheckMissedPassings compares the next batch
        /// against it.
        /// </summary>
        private Passing _lastPassing;
        /// <summary>
        /// Set when the MTA reports CS_SYNCDONE and cleared after one resend request, so each sync
        /// enables at most one gap check that acts.
        /// </summary>
        private bool _checkForMissedPassings;

        public X2Connection(ILogger logger, ITimingSettings timingSettings)
        {
            _logger = logger;
            _timingSettings = timingSettings;
            _decoderMessageLog = LogManager.GetLogger("Decoder");

            _eventLoop = new EventLoopScheduler();
            _eventHook = new Subject<Action>();
            // Exceptions thrown by a queued action are caught and logged inside OnNext. If one
            // reached Rx, it would tear down the subscription and leave all later SDK callbacks
            // unprocessed.
            _eventHook
                .ObserveOn(_eventLoop)
                .Subscribe(x =>
                    {
                        try
                        {
                            x.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _decoderMessageLog.Info($"_eventHook error processing item: {ex}");
                        }
                    },
                    e =>
                    {
                        _decoderMessageLog.Info($"_eventHook subsription errored: {e}");
                    },
                    () =>
                    {
                        _decoderMessageLog.Info("_eventHook completed!");
                    }
                );
        }

        /// <summary>
        /// Before the first connection there is no MTA, and the result is a completed null. After
        /// that, the callback-based GetSystemTime is turned into a task that completes on the
        /// event-loop thread once a time is accepted.
        /// </summary>
        public Task<DateTime?> CurrentSystemTime
        {
            get
            {
                try
                {
                    if (_mta == null)
                    {
                        return Task.FromResult((DateTime?)null);
                    }

                    var tcs = new TaskCompletionSource<DateTime?>();
                    GetSystemTime(time => tcs.SetResult(time));
                    return tcs.Task;
                }
                catch (Exception e)
                {
                    _decoderMessageLog.Error($"Unable to get system time.", e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the MTA on the caller's thread, not the event loop, so _mta must already exist.
        /// The synced flag is true only when the MTA reports synced and the source is RTC or MTA; a
        /// synced clock from any other source gives false.
        /// </summary>
        public SystemTimeSyncStatus SystemTimeSyncStatus
        {
            get
            {
                var timeSource = _mta.GetSyncSource();
                var timeIsSynced = _mta.TimeIsSynced();
                var timeUTC = _mta.GetUTCTimeAsDateTime();

                return new SystemTimeSyncStatus(
                    timeSource, 
                    timeIsSynced && (timeSource == SYNCMETHOD.RTC || timeSource == SYNCMETHOD.MTA), 
                    timeUTC);
            }
        }

        private void GetSystemTime(Action<DateTime> callback)
        {
            GetSystemTime(callback, 0);
        }
        /// <summary>
        /// Reads the clock on the event loop and retries while no sync source is reported. Counts 0
        /// to 5 wait 250 × (count + 1) ms: 250, 500, 750, 1000, 1250, then 1500 ms, 5250 ms in all.
        /// At count 6 the callback gets the time regardless.
        /// </summary>
        private void GetSystemTime(Action<DateTime> callback, int retryCount)
        {
            _eventHook.OnNext(() =>
            {
                var timeSource = _mta.GetSyncSource();
                var timeIsSynced = _mta.TimeIsSynced();
                var timeUTC = _mta.GetUTCTimeAsDateTime();

                _decoderMessageLog.InfoFormat("X2 system time (try {3}) (UTC):{0} ({1} - {2})",
                    timeUTC,
                    timeIsSynced ? "Synced" : "NOT Synced",
                    timeSource,
                    retryCount);

                // The test is on the sync source, not on TimeIsSynced, so any reported source ends
                // the retries even while the time reads NOT Synced.
                if (timeSource != SYNCMETHOD.NOSYNC || retryCount > 5)
                {
                    callback(timeUTC);
                }
                else
                {
                    _decoderMessageLog.Info(
                        $"Unable to get system time - time source is {timeSource} not sync'd, retrying.... (attempt {retryCount})");
                    // The delay runs on the thread pool so the event loop is not blocked. The
                    // retry queues a new action, so the MTA is read again on the loop thread.
                    Task.Run(() =>
                        Task.Delay(250 * (retryCount + 1))
                        .ContinueWith(_ =>
                        {
                            GetSystemTime(callback, retryCount + 1);
                        })
                    );
                }
            });
        }

        #region IX2Connection

        #region Connection

        public IObservable<bool> ConnectionStateChanged
        {
            get { return _connectionObservers; }
        }

        #endregion

        #region Packets

        /// <summary>
        /// Each read of a data property builds a new cold observable with its own token.
        /// Subscribing to it opens or reuses the connection and registers the observer. Disposing
        /// the subscription unregisters the observer and releases the token.
        /// </summary>
        public IObservable<Passing> PassingReceived
        {
            get
            {
                return CreateObservable<Passing>(SubscribeToPassingEvents, UnsubscribeFromPassingEvents);
            }
        }

        public IObservable<IOEvent> AuxMessageReceived
        {
            get
            {
                return CreateObservable<IOEvent>(SubscribeToAuxEvents, UnsubscribeFromAuxEvents);
            }
        }

        public IObservable<PassingTrigger> FirstContactReceived
        {
            get
            {
                return CreateObservable<PassingTrigger>(SubscribeToFirstContactEvents, UnsubscribeFromFirstContactEvents);
            }
        }

        public IObservable<DeviceStatus> DecoderStatusChanged
        {
            get
            {
                return CreateObservable<DeviceStatus>(SubscribeToDeviceStatusEvents, UnsubscribeFromDeviceStatusEvents);
            }
        }

        public IObservable<LoopStatus> LoopStatusChanged
        {
            get
            {
                return CreateObservable<LoopStatus>(SubscribeToLoopStatusEvents, UnsubscribeFromLoopStatusEvents);
            }
        }

        public IObservable<LoopTrigger> LoopTriggerMessageReceived
        {
            get { return CreateObservable<LoopTrigger>(SubscribeToLoopTriggerEvents, UnsubscribeFromLoopTriggerEvents); }
        }

        public IObservable<IEnumerable<Loop>> LoopConfigurationChanged
        {
            get { return CreateObservable<IEnumerable<Loop>>(SubscribeToLoopConfigurationEvents, UnsubscribeFromLoopConfigurationEvents); }
        }
        public IObservable<IEnumerable<Device>> DeviceConfigurationChanged
        {
            get { return CreateObservable<IEnumerable<Device>>(SubscribeToDeviceConfigurationEvents, UnsubscribeFromDeviceConfigurationEvents); }
        }

        #endregion

        #region System Info

        public IObservable<SystemInfo> SystemInfoChanged
        {
            get
            {
                return CreateObservable<SystemInfo>(SubscribeToSystemInfoEvents, UnsubscribeFromSystemInfoEvents);
            }
        }

        #endregion
        #endregion

        #region GetLoops

        /// <summary>
        /// Queued onto the event loop. Pairs the first non-empty loop list with the first non-empty
        /// device list and builds one X2Loop per device whose LoopID matches a loop.
        /// </summary>
        public Task<IEnumerable<X2Loop>> GetLoops()
        {
            var tcs = new TaskCompletionSource<IEnumerable<X2Loop>>();

            _eventHook.OnNext(() =>
            {
                // Each side takes one item, so the inner subscriptions end after the first pair. A
                // loop subscription can emit during Subscribe itself, because the current list is
                // replayed. Devices arrive only from a later notify.
                Observable.Zip(
                    LoopConfigurationChanged.Where(loops => loops.Any()).Take(1),
                    DeviceConfigurationChanged.Where(decoders => decoders.Any()).Take(1),
                    (lps, decoders) => new {Loops = lps, Decoders = decoders}
                    ).Subscribe(
                        x =>
                        {
                            // ToDictionary needs unique loop IDs; a duplicate ID throws here.
                            var loopLookup = x.Loops
                                .ToDictionary(l => l.ID, l => l);

                            // Example: loops 1 and 2, and devices on loops 1, 1 and 3. The result
                            // has two X2Loop entries, both for loop 1; the device on loop 3 is
                            // dropped and loop 2 appears in none.
                            var bridges = x.Decoders
                                .Where(d => loopLookup.ContainsKey(d.LoopID))
                                .Select(d => new
                                    {
                                        Device = d,
                                        Loop = loopLookup[d.LoopID]
                                    })
                                .Select(
                                    d =>
                                        new X2Loop(
                                            d.Loop.ID,
                                            d.Loop.Name,
                                            d.Loop.TwoWayID,
                                            d.Loop.IsOnline(),
                                            d.Loop.IsSyncOk(),
                                            d.Device.ID,
                                            d.Device.ConnectionIP,
                                            d.Device.ConnectionPort,
                                            d.Device.IPAddress,
                                            d.Device.HasActivity(),
                                            d.Device.IsTempHighError(),
                                            d.Loop.IsNoiseHighError()
                                            )
                                ).ToList();

                            // On error the failure is logged and the task is faulted.
                            tcs.SetResult(bridges);
                        },
                        e =>
                        {
                            _decoderMessageLog.Info($"GetLoops observable errored: {e}");
                            tcs.TrySetException(e);
                        }
                    );
            });

            return tcs.Task;
        }

        /// <summary>
        /// Asks the MTA to resend event data from the given timestamp up to now, and returns a
        /// completed task at once; resent passings arrive later on the event loop.
        /// </summary>
        public Task GetMissedPassings(RawTimeStamp timestamp)
        {
            _decoderMessageLog.InfoFormat($"Finding missed laps from {timestamp.LongValue}");

            var start = _epoch.Add(timestamp.ToTimeSpan());

            // Needs an existing MTA.
            var resend = _mta.CreateEventDataResend(start, DateTime.UtcNow);

            var passings = resend.PassingContainer;

            // Resent passings are logged and passed straight to the passing observers without
            // CheckMissedPassings. They therefore never move _lastPassing and never start another
            // resend.
            passings.NotifyHandlers += (type, passingList, subject) =>
            {
                _eventHook.OnNext(
                    () => NotifyObservers(_passingObservers, LogPassings(type, passingList)));
            };

            resend.SubscribeToEventData(MTAEVENTDATA.PASSING, uint.MaxValue);

            return Task.FromResult(true);
        }

        #endregion

        #region Observer Management

        /// <summary>
        /// Runs under _subscriptionsLock after GetConnection. The observer is registered first. The
        /// SDK handler is attached only while the container has none, so repeat subscribers share
        /// one handler. _liveData is created here if no other live kind has done so, which needs
        /// _mta.
        /// </summary>
        private void SubscribeToPassingEvents(Guid token, IObserver<Passing> observer)
        {
            RegisterObserver(_passingObservers, token, observer);

            if (_liveData == null || _liveData.PassingContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var passings = _liveData.PassingContainer;

                passings.NotifyHandlers += (type, passingList, subject) =>
                {
                    // Live passings are logged, checked for an ID gap, then fanned out. All of
                    // this runs on the event loop, not on the SDK callback thread.
                    _eventHook.OnNext(
                        () => NotifyObservers(_passingObservers, CheckMissedPassings(LogPassings(type, passingList))));
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.PASSING, uint.MaxValue);
            }
        }

        /// <summary>
        /// The teardown runs only when this was the last passing observer. Clearing NotifyHandlers
        /// reopens the gate, so the next subscribe attaches a fresh handler. _liveData stays,
        /// because other kinds may still use it.
        /// </summary>
        void UnsubscribeFromPassingEvents(Guid token)
        {
            ReleaseObserver(_passingObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from Passing notifications");

                    _liveData.PassingContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.PASSING);
                }
            });
        }

        /// <summary>
        /// Same pattern as passings, for IO events logged by LogAuxEvents.
        /// </summary>
        private void SubscribeToAuxEvents(Guid token, IObserver<IOEvent> observer)
        {
            RegisterObserver(_auxEventObservers, token, observer);

            if (_liveData == null || _liveData.IOEventContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var events = _liveData.IOEventContainer;

                events.NotifyHandlers += (type, eventList, subject) =>
                {
                    _eventHook.OnNext(
                        () => NotifyObservers(_auxEventObservers, LogAuxEvents(type, eventList)));
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.IOEVENT, uint.MaxValue);
            }
        }

        void UnsubscribeFromAuxEvents(Guid token)
        {
            ReleaseObserver(_auxEventObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from AUX event notifications");

                    _liveData.IOEventContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.IOEVENT);
                }

            });
        }

        /// <summary>
        /// Same pattern, for passing triggers. Every trigger reaches observers, but only
        /// first-contact ones are logged.
        /// </summary>
        private void SubscribeToFirstContactEvents(Guid token, IObserver<PassingTrigger> observer)
        {
            RegisterObserver(_firstContactObservers, token, observer);

            if (_liveData == null || _liveData.PassingTriggerContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var firstContact = _liveData.PassingTriggerContainer;

                firstContact.NotifyHandlers += (type, firstContactList, subject) =>
                {
                    _eventHook.OnNext(
                        () => NotifyObservers(_firstContactObservers, LogFirstContact(type, firstContactList)));
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.PASSINGTRIGGER, uint.MaxValue);
            }
        }

        void UnsubscribeFromFirstContactEvents(Guid token)
        {
            ReleaseObserver(_firstContactObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from passing trigger notifications");

                    _liveData.PassingTriggerContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.PASSINGTRIGGER);
                }

            });
        }

        /// <summary>
        /// Loop configuration comes from the MTA's object container, not live event data. The
        /// handler and the SDK object subscription are set up together, only while no handler is
        /// attached. With no MTA the observer is registered but receives nothing from here.
        /// </summary>
        private void SubscribeToLoopConfigurationEvents(Guid token, IObserver<IEnumerable<Loop>> observer)
        {
            RegisterObserver(_loopConfigurationObservers, token, observer);

            if (_mta != null)
            {
                if (_mta.LoopContainer.NotifyHandlers == null)
                {
                    _mta.LoopContainer.NotifyHandlers +=
                        (type, loops, subject) =>
                        {
                            _eventHook.OnNext(
                                () => NotifyObservers(_loopConfigurationObservers, LogLoops(type, loops)));
                        };
                    _mta.SubscribeToObjectData(MTAOBJECTDATA.LOOP);
                }

                // Replays the current loop list to this new observer only, on the subscribing
                // thread, and only once the container reports all data available and the list is
                // non-empty.
                if (_mta.LoopContainer.All != null && _mta.LoopContainer.AllDataAvailable && _mta.LoopContainer.All.Any())
                {
                    observer.OnNext(_mta.LoopContainer.All);
                }
            }
        }

        void UnsubscribeFromLoopConfigurationEvents(Guid token)
        {
            ReleaseObserver(_loopConfigurationObservers, token, () =>
            {
                if (_mta != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from Loop configuration notifications");

                    _mta.LoopContainer.NotifyHandlers = null;
                    _mta.UnsubscribeFromObjectData(MTAOBJECTDATA.LOOP);
                }
            });
        }

        private void SubscribeToLoopTriggerEvents(Guid token, IObserver<LoopTrigger> observer)
        {
            RegisterObserver(_loopTriggerObservers, token, observer);

            if (_liveData == null || _liveData.LoopTriggerContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var loopTriggers = _liveData.LoopTriggerContainer;

                // The try covers only the null check and the enqueue. LogLoopTrigger and the
                // fan-out run later on the event loop, where the _eventHook handler catches their
                // exceptions. A null trigger is logged and dropped.
                loopTriggers.NotifyHandlers += (type, loopTrigger, subject) =>
                {
                    try
                    {
                        if (loopTrigger != null)
                        {
                            _eventHook.OnNext(
                                () => NotifyObservers(_loopTriggerObservers, LogLoopTrigger(type, loopTrigger)));
                        }
                        else
                        {
                            _decoderMessageLog.Debug($"loopTrigger is null - ignoring event");
                        }
                    }
                    catch (NullReferenceException ex)
                    {
                        _decoderMessageLog.Warn($"Error handing loopTrigger event", ex);
                    }
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.LOOPTRIGGER, uint.MaxValue);
            }
        }

        void UnsubscribeFromLoopTriggerEvents(Guid token)
        {
            ReleaseObserver(_loopTriggerObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from LoopTrigger notifications");

                    _liveData.LoopTriggerContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.LOOPTRIGGER);
                }
            });
        }

        /// <summary>
        /// Device batches reach observers unlogged, with no replay of the current list.
        /// </summary>
        private void SubscribeToDeviceConfigurationEvents(Guid token, IObserver<IEnumerable<Device>> observer)
        {
            RegisterObserver(_deviceConfigurationObservers, token, observer);

            if (_mta != null)
            {
                // The handler is attached only while the container has none, so each device batch
                // is delivered once to every observer.
                if (_mta.DeviceContainer.NotifyHandlers == null)
                {
                    _mta.DeviceContainer.NotifyHandlers +=
                        (type, decoders, subject) =>
                            _eventHook.OnNext(
                                () => NotifyObservers(_deviceConfigurationObservers, decoders));
                }

                // Unlike the loop path, the SDK object subscription is requested on every device
                // subscribe, not only when the handler is attached.
                _mta.SubscribeToObjectData(MTAOBJECTDATA.DEVICE);
            }
        }

        void UnsubscribeFromDeviceConfigurationEvents(Guid token)
        {
            ReleaseObserver(_deviceConfigurationObservers, token, () =>
            {
                if (_mta != null)
                {
                    _mta.DeviceContainer.NotifyHandlers = null;
                    _mta.UnsubscribeFromObjectData(MTAOBJECTDATA.DEVICE);
                }
            });
        }

        /// <summary>
        /// Same live-data pattern, for device status. The SDK is subscribed without the count
        /// argument the other live kinds pass.
        /// </summary>
        void SubscribeToDeviceStatusEvents(Guid token, IObserver<DeviceStatus> observer)
        {
            RegisterObserver(_deviceStatusObservers, token, observer);

            if (_liveData == null || _liveData.DeviceStatusContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var deviceStatus = _liveData.DeviceStatusContainer;

                deviceStatus.NotifyHandlers += (type, decoderStatus, subject) =>
                {
                    _eventHook.OnNext(
                        () => NotifyObservers(_deviceStatusObservers, LogDecoderStatus(type, decoderStatus)));
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.MTADEVICESTATUS);
            }
        }

        void UnsubscribeFromDeviceStatusEvents(Guid token)
        {
            ReleaseObserver(_deviceStatusObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from device status notifications");

                    _liveData.DeviceStatusContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.MTADEVICESTATUS);
                }
            });
        }

        /// <summary>
        /// Same live-data pattern, for loop status, which the SDK delivers through MDATASTATUS.
        /// </summary>
        private void SubscribeToLoopStatusEvents(Guid token, IObserver<LoopStatus> observer)
        {
            RegisterObserver(_loopStatusObservers, token, observer);

            if (_liveData == null || _liveData.LoopStatusContainer.NotifyHandlers == null)
            {
                if (_liveData == null)
                {
                    _liveData = _mta.CreateEventDataLive();
                }

                var loopStatus = _liveData.LoopStatusContainer;

                loopStatus.NotifyHandlers += (type, changedLoopStatus, subject) =>
                {
                    _eventHook.OnNext(
                        () => NotifyObservers(_loopStatusObservers, LogLoopStatus(type, changedLoopStatus)));
                };

                _liveData.SubscribeToEventData(MTAEVENTDATA.MDATASTATUS);
            }
        }

        void UnsubscribeFromLoopStatusEvents(Guid token)
        {
            ReleaseObserver(_loopStatusObservers, token, () =>
            {
                if (_liveData != null)
                {
                    _decoderMessageLog.Debug("Unsubscribing from loop status notifications");

                    _liveData.LoopStatusContainer.NotifyHandlers = null;
                    _liveData.UnsubscribeFromEventData(MTAEVENTDATA.MDATASTATUS);
                }
            });
        }

        /// <summary>
        /// System setups are mapped to SystemInfo. The current setup is pushed at subscribe time,
        /// and later updates come through a single shared handler.
        /// </summary>
        private void SubscribeToSystemInfoEvents(Guid token, IObserver<SystemInfo> observer)
        {
            RegisterObserver(_systemInfoObservers, token, observer);

            if (_mta != null)
            {
                Func<SystemSetup, SystemInfo> mapSystemInfo = ss => new SystemInfo
                    {
                        Id = ss.ID,
                        Description = ss.Description,
                        Sport = ss.GetSport(),
                        IsReplayerActive = ss.IsReplayerActive(),
                        IsCurrent = ss.IsCurrent(),
                        IsMasterConnected = ss.IsMasterConnected(),
                        Mode = ss.Mode,
                        TimezoneId = ss.TimezoneID,
                        SyncPulseInput = ss.SyncPulseInput,
                        MasterConnectionState = ss.MasterConnectionState
                    };

                // Goes to every registered system info observer, not only the new one, and runs on
                // the subscribing thread. Observers already subscribed get the current setup again
                // each time someone new subscribes.
                if (_mta.SystemSetupContainer.CurrentSystemSetup != null)
                {
                    NotifyObservers(_systemInfoObservers, mapSystemInfo(_mta.SystemSetupContainer.CurrentSystemSetup));
                }

                // This handler is added only while the container has none, so each system info
                // update is delivered once to every observer.
                if (_mta.SystemSetupContainer.NotifyHandlers == null)
                {
                    _mta.SystemSetupContainer.NotifyHandlers +=
                    (type, systems, subject) =>
                        _eventHook.OnNext(
                            () =>
                                {
                                    // A batch may hold several setups; each is mapped and
                                    // delivered in list order.
                                    foreach (var system in systems)
                                    {
                                        NotifyObservers(_systemInfoObservers, mapSystemInfo(system));
                                    }
                                });
                }
            }
        }

        /// <summary>
        /// The teardown only clears the container's handler; no SDK subscription call is made here.
        /// </summary>
        void UnsubscribeFromSystemInfoEvents(Guid token)
        {
            ReleaseObserver(_systemInfoObservers, token, () =>
            {
                if (_mta != null)
                {
                    _mta.SystemSetupContainer.NotifyHandlers = null;
                }
            });
        }

        /// <summary>
        /// The token is drawn once per property read, so every subscription to that one returned
        /// observable uses the same key. On subscribe, GetConnection runs first so _sdk and _mta
        /// exist before subscribeAction touches them. Dispose reverses the order: unsubscribe under
        /// the lock, then release the token.
        /// </summary>
        private IObservable<T> CreateObservable<T>(
            Action<Guid, IObserver<T>> subscribeAction,
            Action<Guid> unsubscribeAction)
        {
            var token = Guid.NewGuid();

            return Observable.Create<T>(o =>
                {
                    GetConnection(token);

                    lock (_subscriptionsLock)
                    {
                        subscribeAction(token, o);
                    }

                    return Disposable.Create(() =>
                        {
                            lock (_subscriptionsLock)
                            {
                                unsubscribeAction(token);
                            }

                            ReleaseConnection(token);
                        }
                    );
                }
                );
        }

        /// <summary>
        /// Takes a snapshot of the observers under the dictionary lock and calls OnNext outside it,
        /// so observers added or removed during delivery do not change this pass. Delivery is value
        /// by value: values a and b with observers X and Y give X(a), Y(a), X(b), Y(b). An
        /// exception from an observer stops the remaining deliveries.
        /// </summary>
        private static void NotifyObservers<T>(IDictionary<Guid, IObserver<T>> observers, IEnumerable<T> values)
        {
            List<IObserver<T>> os;

            lock (observers)
            {
                os = observers.Values.ToList();
            }

            foreach (var value in values)
            {
                foreach (var observer in os)
                {
                    observer.OnNext(value);
                }
            }
        }

        /// <summary>
        /// Single-value form. The value is passed on as given, null included.
        /// </summary>
        private static void NotifyObservers<T>(IDictionary<Guid, IObserver<T>> observers, T value)
        {
            List<IObserver<T>> os;

            lock (observers)
            {
                os = observers.Values.ToList();
            }

            foreach (var observer in os)
            {
                observer.OnNext(value);
            }
        }

        /// <summary>
        /// Assigning through the indexer replaces any observer already stored under the same token.
        /// </summary>
        private static void RegisterObserver<T>(
            Dictionary<Guid, IObserver<T>> observers,
            Guid token, IObserver<T> observer)
        {
            lock (observers)
            {
                observers[token] = observer;
            }
        }

        /// <summary>
        /// The teardown runs while the dictionary is still locked and only when the count reaches
        /// zero, so no observer of that kind can be registered between the check and the teardown.
        /// </summary>
        private static void ReleaseObserver<T>(
            IDictionary<Guid, IObserver<T>> observers,
            Guid token,
            Action unregisterAction)
        {
            lock (observers)
            {
                observers.Remove(token);

                if (observers.Count == 0)
                {
                    unregisterAction();
                }
            }
        }

        /// <summary>
        /// Finds the lowest and highest ID in the batch by ID, not by list position. Example:
        /// _lastPassing.ID is 100 and the batch holds 104, 102, 103. The first ID is 102, and since
        /// 100 &lt; 101 a resend is requested. A batch starting at 101 shows no gap.
        /// </summary>
        private IEnumerable<Passing> CheckMissedPassings(IEnumerable<Passing> passingList)
        {
            Passing firstPassing = null;
            Passing lastPassing = null;

            foreach (var passing in passingList)
            {
                if (firstPassing == null || firstPassing.ID > passing.ID)
                {
                    firstPassing = passing;
                }

                if (lastPassing == null || lastPassing.ID < passing.ID)
                {
                    lastPassing = passing;
                }
            }

            if (_checkForMissedPassings
                && _lastPassing != null && firstPassing != null
                && _lastPassing.ID < (firstPassing.ID - 1))
            {
                _decoderMessageLog.Debug($"First received passing [{firstPassing.ID} {firstPassing.UTCTime} {firstPassing.TransponderID} {firstPassing.LoopID}] greater than last received passing [{_lastPassing.ID} {_lastPassing.UTCTime} {_lastPassing.TransponderID} {_lastPassing.LoopID}] - attempting to get missied passings");
                // The resend starts just after the last seen passing. A UTCTime of 5,000,250 gives
                // 5,000,250 / 1000 = 5,000 by integer division, plus one, so 5,001.
                GetMissedPassings(new RawTimeStamp(_lastPassing.UTCTime / 1000L + 1));
                _checkForMissedPassings = false;
            }

            // The batch's highest ID becomes the new baseline even when a gap was just found. An
            // empty batch leaves the baseline as it was.
            if (lastPassing != null)
            {
                _lastPassing = lastPassing;
            }

            return passingList;
        }

        /// <summary>
        /// Writes one tab-separated "P" record per passing and returns the same sequence, so it can
        /// sit in a call chain.
        /// </summary>
        private IEnumerable<Passing> LogPassings(MDP_NOTIFY_TYPE type, IEnumerable<Passing> passingList)
        {
            foreach (var passing in passingList)
            {
                _decoderMessageLog.DebugFormat("P\t{0}\t{1}\t{2}\t{3}\t{4} ({5})\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t[{14}]",
                    passing.ID,
                    passing.LoopID,
                    passing.TransponderID,
                    passing.UTCTime,
                    passing.Hits,
                    passing.GetStrength(),
                    passing.GetStrength().FromDbm(),
                    passing.GetQuality(),
                    (MylapsSDK.Objects.TRANSPONDERTYPE)passing.GetTransponderType(),
                    passing.HasLowHitsWarning() ? "Low_hits" : "Hits_OK",
                    passing.HasLowStrengthWarning() ? "Low_str" : "Str_OK",
                    passing.IsLowBattery() ? "LOW_BAT" : "BAT_OK",
                    passing.IsDeviceResend() ? "Dev_Resend" : "",
                    passing.IsResend() ? "Resend" : "",
                    type);
            }

            return passingList;
        }

        private IEnumerable<IOEvent> LogAuxEvents(MDP_NOTIFY_TYPE type, IEnumerable<IOEvent> eventList)
        {
            foreach (var e in eventList)
            {
                _decoderMessageLog.Debug($"A\t{e.GetChannel()}\t{e.DeviceID}\t{e.UTCTime}\t{(e.IsDeviceResend() ? "Dev_Resend" : "")}\t{(e.IsResend() ? "Resend" : "")}\t[{type}]");
            }

            return eventList;
        }

        /// <summary>
        /// Only FIRSTCONTACT triggers are logged, but the whole list is returned to the caller.
        /// </summary>
        private IEnumerable<PassingTrigger> LogFirstContact(MDP_NOTIFY_TYPE type, List<PassingTrigger> passingTriggers)
        {
            foreach (var trigger in passingTriggers.Where(x => x.Type == PASSINGTRIGGERTYPE.FIRSTCONTACT))
            {
                _decoderMessageLog.Debug($"FC\t{trigger.LoopID}\t{trigger.TransponderID}\t{trigger.UTCTime}\t{trigger.GetTransponderType()}\t{(trigger.IsResend() ? "Resend" : "")}\t[{type}]");
            }

            return passingTriggers;
        }

        /// <summary>
        /// The loop ID comes from _devices when the device is known, otherwise -1. ds is returned
        /// unchanged, null included.
        /// </summary>
        private DeviceStatus LogDecoderStatus(MDP_NOTIFY_TYPE type, DeviceStatus ds)
        {
            if (ds != null)
            {
                int loopId = -1;

                if (_devices.TryGetValue(ds.DeviceID, out var device))
                {
                    loopId = (int)device.LoopID;
                }

                var s = $"D\tID: {ds.DeviceID}\tLoop: {loopId}\tMAC: {ds.MAC}\tUTC: {ds.UTCTime}\tGPS: {ds.Gps}\tSats: {ds.GetSatellitesInUse()}\tGpsOK: {ds.IsGpsOk()}\tVolt: {ds.GetVoltage()}\tTemp: {ds.GetTemperature()}\t[{type}]";

                _decoderMessageLog.Debug(s);
            }

            return ds;
        }

        private LoopStatus LogLoopStatus(MDP_NOTIFY_TYPE type, LoopStatus ls)
        {
            if (ls != null)
            {
                var s = $"LS\tID: {ls.LoopID}\tUTC: {ls.UTCTime}\ttranX noise: {ls.GetNoiseTranx()}\t2way noise: {ls.GetNoiseTwoway()}\tchpix noise: {ls.GetNoiseChipx()}\t[{type}]";
                _decoderMessageLog.Debug(s);
            }

            return ls;
        }

        /// <summary>
        /// Skips null entries for logging and returns the list itself, nulls and all.
        /// </summary>
        private IEnumerable<Loop> LogLoops(MDP_NOTIFY_TYPE type, List<Loop> loops)
        {
            if (loops != null)
            {
                foreach (var loop in loops.Where(loop => loop != null))
                {
                    _decoderMessageLog.Debug($"L\tID: {loop.ID}\tName: {loop.Name}\tDesc: {loop.Description}\tOnLine: {loop.IsOnline()}\tHasActivity: {loop.HasActivity()}\tHasErrors: {loop.HasDeviceErrors()}\tHasWarnings: {loop.HasDeviceWarnings()}\tSyncOK: {loop.IsSyncOk()}\tLat0: {loop.Latitude0}\tLon0: {loop.Longitude0}\tLat1: {loop.Latitude1}\tLon1: {loop.Longitude1}\tOrder: {loop.Order}\t2Way: {loop.TwoWayID}\tXPos: {loop.XPos}\tYPos: {loop.YPos}\t[{type}]");
                }
            }

            return loops;
        }

        private LoopTrigger LogLoopTrigger(MDP_NOTIFY_TYPE type, LoopTrigger loopTrigger)
        {
            _decoderMessageLog.Debug($"TRIG\tLoop:{loopTrigger.LoopID}\tID:{loopTrigger.ID}\tTrigger:{loopTrigger.TriggerID}\tUTC:{loopTrigger.UTCTimeAsDateTime:O}\tsig:{loopTrigger.GetStrength()}{(loopTrigger.HasLowStrengthWarning() ? "WARNING" : "")}\ttemp:{loopTrigger.GetTemperature()}\t[{type}]");

            return loopTrigger;
        }

        /// <summary>
        /// Under _connectionLock, the SDK and the MTA are each created once and later calls reuse
        /// them. If creating the SDK fails, _sdk stays null, CreateMTA then throws, the outer catch
        /// logs it, and the token is not recorded.
        /// </summary>
        private void GetConnection(Guid token)
        {
            try
            {
                lock (_connectionLock)
                {
                    if (_sdk == null)
                    {
                        try
                        {
                            _decoderMessageLog.Info("Creating SDK");
                            _sdk = SDK.CreateSDK("ObriNo.Engine");
                            _decoderMessageLog.Info("SDK Created");

                            // The pump runs on _eventLoop, so SDK processing never overlaps queued
                            // actions. Errors from a single pump are logged and the timer keeps
                            // running.
                            _processTimer = Observable
                                .Interval(TimeSpan.FromMilliseconds(100))
                                .ObserveOn(_eventLoop)
                                .Subscribe(
                                    t =>
                                    {
                                        try
                                        {
                                            _sdk.ProcessMessageQueue();
                                        }
                                        catch (Exception e)
                                        {
                                            _decoderMessageLog.Error(
                                                "Error processing SDK message queue: " + e.Message);
                                        }
                                    },
                                    e =>
                                    {
                                        _decoderMessageLog.Info($"GetConnection observable errored: {e}");
                                    },
                                    () =>
                                    {
                                        _decoderMessageLog.Info($"GetConnection observable complete");
                                    }
                                );
                        }
                        catch (Exception e)
                        {
                            _decoderMessageLog.Error("Unable to create SDK", e);
                        }
                    }

                    // Settings are reloaded before the MTA is created. A missing server, user or
                    // password is logged, but the connection is still attempted with what was
                    // read.
                    if (_mta == null)
                    {
                        _timingSettings.Load();
                        var server = _timingSettings[TimingSettingKey.MyLapsConnectionAddress];
                        var username = _timingSettings[TimingSettingKey.MyLapsConnectionUsername];
                        var password = _timingSettings[TimingSettingKey.MyLapsConnectionPassword];

                        if (string.IsNullOrWhiteSpace(server))
                        {
                            _decoderMessageLog.Error("X2 server name not configured!");
                        }

                        if (string.IsNullOrWhiteSpace(username))
                        {
                            _decoderMessageLog.Error("X2 user name not configured!");
                        }

                        if (string.IsNullOrWhiteSpace(password))
                        {
                            _decoderMessageLog.Error("X2 password not configured!");
                        }

                        _mta = _sdk.CreateMTA();

                        _mta.NotifyConnectionStateHandlers += 
                            async (state, subject) =>
                            {
                                _decoderMessageLog.InfoFormat("X2 connection state: {0}", state);

                                // FirstAsync on the BehaviorSubject yields its current value. True
                                // is published only on a change from false to CS_CONNECTED; a
                                // repeated CS_CONNECTED matches no branch and is ignored.
                                if (!await _connectionObservers.FirstAsync() && state == CONNECTIONSTATE.CS_CONNECTED)
                                {
                                    _decoderMessageLog.Info("Notify connected");
                                    _connectionObservers.OnNext(true);
                                }
                                else if (state == CONNECTIONSTATE.CS_SYNCDONE)
                                {
                                    _checkForMissedPassings = true;
                                }
                                else if(state == CONNECTIONSTATE.CS_NOTCONNECTED
                                    || state == CONNECTIONSTATE.CS_ALREADYCONNECTED
                                    || state == CONNECTIONSTATE.CS_NOSPAREOBJECT
                                    || state == CONNECTIONSTATE.CS_CONNECTIONCLOSED)
                                {
                                    _decoderMessageLog.Info("Notify disconnected");
                                    _connectionObservers.OnNext(false);

                                    // Every listed disconnect state except CS_ALREADYCONNECTED
                                    // schedules a reconnect 10 s later. It uses the server and
                                    // credentials captured when the MTA was created, so settings
                                    // changed afterwards are not picked up.
                                    if (state != CONNECTIONSTATE.CS_ALREADYCONNECTED)
                                    {
                                        Task
                                            .Delay(10000)
                                            .ContinueWith(t => _mta?.Connect(server, username, password))
                                            .NotAwaited(_logger);
                                    }
                                }
                            };

                        // Starts the first connection attempt; later states arrive through the
                        // handler above.
                        _mta.Connect(server, username, password);
                    }

                    // Reached only if nothing above threw.
                    _connections.Add(token);
                }
            }
            catch (Exception e)
            {
                _decoderMessageLog.Error("Error getting X2 connection", e);
            }
        }

        /// <summary>
        /// Only forgets the token. The SDK, the MTA and the pump stay alive until Dispose.
        /// </summary>
        private void ReleaseConnection(Guid token)
        {
            lock (_connectionLock)
            {
                _connections.Remove(token);
            }
        }
        #endregion

        /// <summary>
        /// Stopping the pump first keeps it from calling into an SDK that is being disposed. The
        /// MTA, created by the SDK, is disposed before the SDK.
        /// </summary>
        public void Dispose()
        {
            _processTimer.SafeDispose();
            _mta.SafeDispose();
            _sdk.SafeDispose();
        }
    }
}
