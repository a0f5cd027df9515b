/*
 * Gathers every enabled, non-simulator loop that has a decoder into one set of shared streams.
 * Initialize reads those loops from the database and builds one proxy per loop by decoder type. It
 * subscribes each proxy's passings, first contacts, aux messages and errors into shared subjects,
 * then connects it, and may also connect a photocell tied to the finish-line decoder. Each
 * decoder's connection flag and status are merged into a DecoderInfo. That value is cached per
 * loop id and pushed to DeviceStatusChanged subscribers, who get the cache replayed when they
 * subscribe. Initialize must run before the start, stop, restart, missed-passing and timestamp
 * calls have anything to act on, and calling it again first tears down the previous devices.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using RaceManagement.Timing.Engine.Interface.LapSnapper;
using RaceManagement.Timing.Engine.Interface.Microgate;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3;
using RaceManagement.Timing.Engine.Interface.MyLaps.X2;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DecoderType = ObriNo.Core.Enums.DecoderType;

namespace RaceManagement.Timing.Engine.Interface
{
    public class TimingDevices : ITimingDevices, IDisposable
    {
        private readonly IServiceLocator _serviceLocator;
        private readonly ILogger _logger;

        private readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Held by Initialize while it rebuilds _decoders and by GetMissedPassings while it copies
        /// the list; the other members read _decoders without it.
        /// </summary>
        private readonly object _readLock = new object();

        /// <summary>
        /// Each proxy is paired with the subscriptions that forward its streams, so CleanupDevices
        /// can dispose both together; Initialize replaces the whole list.
        /// </summary>
        private List<(IDecoderProxy decoder, List<IDisposable> subscriptions)> _decoders = new List<(IDecoderProxy decoder, List<IDisposable> subscriptions)>();

        /// <summary>
        /// Stays a default tuple with both parts null until a photocell connects, which is why
        /// CleanupDevices uses null-conditional calls.
        /// </summary>
        private (IPhotocell photocell, IDisposable subscriptions) _photocell;
        /// <summary>
        /// All decoders feed these subjects, so consumers subscribe once here rather than per
        /// device.
        /// </summary>
        private readonly Subject<(ITimingDevice device, PassingRecord passing)> _passingReceivedSubject = new Subject<(ITimingDevice device, PassingRecord passing)>();
        private readonly Subject<(ITimingDevice device, AuxMessage message)> _auxMessageReceivedSubject = new Subject<(ITimingDevice device, AuxMessage message)>();
        private readonly Subject<ConnectionError> _connectionErrorSubject = new Subject<ConnectionError>();
        private readonly Subject<FirstContact> _firstContactReceivedSubject = new Subject<FirstContact>();
        private readonly Subject<RawTimeStamp?> _startTriggerSubject = new Subject<RawTimeStamp?>();

        /// <summary>
        /// Guards both the observer list and the status cache, so a new subscriber's cache replay
        /// and later notifications cannot interleave.
        /// </summary>
        private readonly object _statusObserversLock = new object();
        private readonly List<IObserver<DecoderInfo>> _deviceStatusObservers = new List<IObserver<DecoderInfo>>();
        /// <summary>
        /// Keyed by loop id and holding only the latest DecoderInfo for each loop, so late
        /// subscribers still see the current state.
        /// </summary>
        private readonly Dictionary<int, DecoderInfo> _deviceStatusCache = new Dictionary<int, DecoderInfo>();

        public TimingDevices(IServiceLocator serviceLocator, ILogger logger, ITimingSettings timingSettings)
        {
            _serviceLocator = serviceLocator;
            _logger = logger;
            _timingSettings = timingSettings;
        }

        public IObservable<(ITimingDevice device, PassingRecord passing)> PassingReceived => _passingReceivedSubject;

        public IObservable<(ITimingDevice device, AuxMessage message)> AuxMessageReceived => _auxMessageReceivedSubject;

        public IObservable<ConnectionError> ConnectionError => _connectionErrorSubject;

        public IObservable<FirstContact> FirstContactReceived => _firstContactReceivedSubject;

        /// <summary>
        /// Each access returns a new observable, and nothing is registered until it is subscribed.
        /// </summary>
        public IObservable<DecoderInfo> DeviceStatusChanged => CreateDeviceStatusObserver();

        public IObservable<RawTimeStamp?> StartTrigger => _startTriggerSubject;

        /// <summary>
        /// On subscribe, the observer is added and sent every cached status inside the same lock
        /// NotifyStatusChange takes. No update can fall between the replay and the registration.
        /// Disposing the subscription removes the observer. The cache is a dictionary, so replay
        /// order across loops is not fixed.
        /// </summary>
        private IObservable<DecoderInfo> CreateDeviceStatusObserver()
        {
            return Observable.Create<DecoderInfo>(o =>
                                                  {
                                                      lock (_statusObserversLock)
                                                      {
                                                          _deviceStatusObservers.Add(o);

                                                          foreach (DecoderInfo di in _deviceStatusCache.Values)
                                                          {
                                                              o.OnNext(di);
                                                          }
                                                      }

                                                      return Disposable.Create(() =>
                                                                               {
                                                                                   lock (_statusObserversLock)
                                                                                   {
                                                                                       _deviceStatusObservers.Remove(o);
                                                                                   }
                                                                               });
                                                  });
        }

        /// <summary>
        /// Sector loop count plus one, set by Initialize: two sector loops give 3 splits.
        /// </summary>
        public int NumberOfSplits { get; private set; }

        public bool HasPitLoop { get; private set; }

        /// <summary>
        /// False when there are no decoders, including before Initialize.
        /// </summary>
        public bool HasConnectedDevice => _decoders.Any(d => d.decoder.IsConnected);

        public bool CanResyncPassings => _decoders.Any(d => d.decoder.CanResyncPassings);

        /// <summary>
        /// Disposes any earlier devices, then builds and connects a proxy for each qualifying loop.
        /// It optionally connects the photocell and finally derives NumberOfSplits and HasPitLoop,
        /// all while holding _readLock.
        /// </summary>
        public void Initialize()
        {
            lock (_readLock)
            {
                // Without this step a second Initialize would leave the old proxies connected and
                // still forwarding into the shared subjects.
                CleanupDevices();

                using (IResolutionContext resolutionContext = _serviceLocator.CreateResolutionContext())
                using (IReadOnlySession session = resolutionContext.Resolve<IReadOnlySession>())
                {
                    // Disabled loops, simulator loops and loops without a decoder are filtered
                    // out, and the decoder is eager-fetched in the same query.
                    IList<RaceManagement.Core.Model.Loop> loops = session.QueryOver<RaceManagement.Core.Model.Loop>()
                                                                         .Where(l => l.Disabled == false && l.Decoder != null && !l.IsSimulator)
                                                                         .Fetch(l => l.Decoder).Eager
                                                                         .List();

                    // The X2 native assembly path is set before any X2 proxy is resolved, and only
                    // when at least one X2 loop exists.
                    if (loops.Any(l => l.Decoder.DecoderType == DecoderType.X2))
                    {
                        _logger.Info("Initializing X2 native assembly location");
                        var path = MyLaps.X2.X2Paths.SetupX2Path();
                        _logger.Info("Using path " + path);
                    }

                    // Settings are loaded before proxies are built because the Tranx2Tcp branch
                    // reads DecoderTimeSyncMode and the photocell start trigger reads
                    // AutoStartFromPhotocell.
                    _timingSettings.Load();
                    // Each loop gets its own proxy, even when several loops share a decoder.
                    // Unlisted decoder types and unparseable connection details yield null, which
                    // the Where below removes.
                    var decoders = loops.Select<RaceManagement.Core.Model.Loop, IDecoderProxy>(l =>
                                                {
                                                    RaceManagement.Core.Model.Decoder decoder = l.Decoder;

                                                    switch (decoder.DecoderType)
                                                    {
                                                        case DecoderType.Tranx2:
                                                            // Unlike the other container-resolved proxies, this
                                                            // one gets the loop assigned after resolution rather
                                                            // than as a constructor argument.
                                                            var tranx2 = _serviceLocator.RootResolutionContext
                                                                                        .Resolve<Tranx2SerialDecoderProxy>(new { connectionDetails = decoder.ConnectionDetails });
                                                            tranx2.Loop = l;
                                                            return tranx2;

                                                        case DecoderType.Tranx2Tcp:
                                                            // Connection details must be "IP:port" with a
                                                            // literal IP address. A host name fails
                                                            // IPAddress.TryParse, and text without a colon
                                                            // leaves no port, so both cases reach the error log.
                                                            var tokens = decoder.ConnectionDetails.Split(':');
                                                            if (IPAddress.TryParse(tokens.FirstOrDefault() ?? string.Empty, out var address))
                                                            {
                                                                if (int.TryParse(tokens.Skip(1).FirstOrDefault() ?? string.Empty, out var port))
                                                                {
                                                                    return new Tranx2TcpDecoderProxy2(address, port, _timingSettings.DecoderTimeSyncMode) { Loop = l };
                                                                }
                                                            }

                                                            // The break leads to the null return, so the loop is
                                                            // skipped with only this log line.
                                                            _logger.ErrorFormat("Unable to parse connection details {0} for decoder {1}", decoder.ConnectionDetails, decoder.Id);
                                                            break;

                                                        case DecoderType.Tranx3:
                                                            // Parsed the same way as Tranx2Tcp, but no time-sync
                                                            // mode is passed.
                                                            var tranx3Tokens = decoder.ConnectionDetails.Split(':');
                                                            if (IPAddress.TryParse(tranx3Tokens.FirstOrDefault() ?? string.Empty, out var tranx3Address))
                                                            {
                                                                if (int.TryParse(tranx3Tokens.Skip(1).FirstOrDefault() ?? string.Empty, out var port))
                                                                {
                                                                    return new Tranx3TcpDecoderProxy(tranx3Address, port) { Loop = l };
                                                                }
                                                            }

                                                            _logger.ErrorFormat("Unable to parse connection details {0} for decoder {1}", decoder.ConnectionDetails, decoder.Id);
                                                            break;

                                                        case DecoderType.X2:
                                                            return _serviceLocator.RootResolutionContext
                                                                                  .Resolve<X2DecoderProxy>(new { loop = l, connectionDetails = decoder.ConnectionDetails });

                                                        // Both Chronelec types resolve the same proxy and
                                                        // differ only in the connection details handed over.
                                                        case DecoderType.ChronelecSerial2:

                                                            return _serviceLocator.RootResolutionContext
                                                                                  .Resolve<ChronelecDecoderProxy>(new { loop = l, connectionDetails = decoder.ConnectionDetails });

                                                        case DecoderType.ChronelecEthernet2:
                                                            return _serviceLocator.RootResolutionContext
                                                                                  .Resolve<ChronelecDecoderProxy>(new { loop = l, connectionDetails = decoder.ConnectionDetails });

                                                        case DecoderType.LapSnapper:
                                                            return _serviceLocator.RootResolutionContext
                                                                                  .Resolve<LapSnapperDecoder>(new { loop = l, connectionDetails = decoder.ConnectionDetails });
                                                    }

                                                    // Reached by the parse-failure breaks and by any
                                                    // decoder type not listed above.
                                                    return null;
                                                })
                                            .Where(d => d != null).ToList();

                    // Emits one (disconnected, empty status) seed and completes. Concat puts it in
                    // front of both streams below, so CombineLatest produces a status as soon as
                    // either real stream reports, without waiting for the other.
                    var sourceStatus = Observable.Create<Tuple<bool, TimingDeviceStatus>>(o =>
                    {
                        o.OnNext(Tuple.Create(false, TimingDeviceStatus.Empty));
                        o.OnCompleted();
                        return Disposable.Empty;
                    });

                    // Only the two photocell cells and the manual channel are forwarded from
                    // decoders; other aux channels are dropped.
                    AuxChannel[] auxChannels = { AuxChannel.PhotocellCell1, AuxChannel.PhotocellCell2, AuxChannel.Manual };
                    // ToList runs this eagerly, so each decoder is subscribed before its Connect
                    // call and events raised while connecting are not missed.
                    _decoders = decoders.Select(d =>
                                                {
                                                    var subscriptions = new List<IDisposable>
                                                                        {
                                                                            d.PassingReceived.Subscribe(p =>
                                                                                                        {
                                                                                                            // Passings and aux messages are tagged with their
                                                                                                            // source device; first contacts and connection
                                                                                                            // errors are forwarded as they are.
                                                                                                            _passingReceivedSubject.OnNext((d, p));
                                                                                                        }),
                                                                            d.FirstContactReceived.Subscribe(fc =>
                                                                                                             {
                                                                                                                 _firstContactReceivedSubject.OnNext(fc);
                                                                                                             }),
                                                                            d.AuxMessageReceived.Where(x => auxChannels.Contains(x.Channel))
                                                                             .Subscribe(a =>
                                                                                        {
                                                                                            _auxMessageReceivedSubject.OnNext((d, a));
                                                                                        }),
                                                                            d.ConnectionError.Subscribe(e =>
                                                                                                        {
                                                                                                            _connectionErrorSubject.OnNext(e);
                                                                                                        }),
                                                                            //Coerce connection status into one of our connection indicators
                                                                            sourceStatus.Concat(d.ConnectionStatus.Select(x => Tuple.Create(x, (TimingDeviceStatus)null)))
                                                                                        .CombineLatest(sourceStatus.Concat(d.StatusChanged.Select(x => Tuple.Create(false, x))),
                                                                                                       (ds, ls) =>
                                                                                                       {
                                                                                                           return Tuple.Create(ds.Item1, ls.Item2);
                                                                                                       })
                                                                                        .Subscribe(s =>
                                                                                                   {
                                                                                                       // Until the first StatusChanged value, Item2 is the
                                                                                                       // empty seed status.
                                                                                                       var newLoopStatus = new DecoderInfo(d,
                                                                                                                                           s.Item1,
                                                                                                                                           s.Item2.Noise,
                                                                                                                                           s.Item2.Quality,
                                                                                                                                           s.Item2.GpsLocked,
                                                                                                                                           s.Item2.GpsSynced,
                                                                                                                                           s.Item2.SatellitesInUse,
                                                                                                                                           s.Item2.Temperature,
                                                                                                                                           s.Item2.Voltage,
                                                                                                                                           s.Item2.TrackTemperature,
                                                                                                                                           s.Item2.Running,
                                                                                                                                           s.Item2.RequiresStartStop,
                                                                                                                                           s.Item2.HasLoopWarning,
                                                                                                                                           s.Item2.LoopWarning);

                                                                                                       lock (_statusObserversLock)
                                                                                                       {
                                                                                                           // The cache is written before the notification, so a
                                                                                                           // subscriber that registers between these two steps
                                                                                                           // gets this status twice: once from the replay and
                                                                                                           // once from NotifyStatusChange.
                                                                                                           _deviceStatusCache[d.Loop.Id] = newLoopStatus;
                                                                                                       }

                                                                                                       NotifyStatusChange(newLoopStatus);
                                                                                                   })
                                                                        };
                                                    // Connect comes after all subscriptions exist.
                                                    d.Connect();
                                                    return (decoder: d, subscriptions: subscriptions);
                                                })
                                            .ToList();

                    // Only the photocell row with id 1 is used, so at most one photocell is
                    // connected.
                    var photocellEntity = session.Get<RaceManagement.Core.Model.Photocell>(1);
                    if (photocellEntity != null)
                    {
                        // If no finish decoder exists, FirstOrDefault returns the default tuple,
                        // so the photocell receives a null decoder proxy.
                        var photocell = ConnectPhotocell(photocellEntity, _decoders.FirstOrDefault(d => d.decoder.Loop.IsFinish).decoder);
                        if (photocell != null)
                        {
                            // Photocell aux messages skip the channel filter applied to decoder
                            // aux messages.
                            var subscriptions = photocell.AuxMessageReceived.Subscribe(x => { _auxMessageReceivedSubject.OnNext((photocell, x)); });
                            _photocell = (photocell, subscriptions);
                            // The filter reads AutoStartFromPhotocell at each trigger, so the
                            // setting is checked when a trigger arrives, not when subscribing.
                            photocell.StartTrigger
                                     .Where(x => _timingSettings.AutoStartFromPhotocell)
                                     .Subscribe(ts => { _startTriggerSubject.OnNext(ts); });
                        }
                    }

                    // Worked example: loops marked finish, sector, sector and pit give
                    // NumberOfSplits 3 and HasPitLoop true.
                    NumberOfSplits = _decoders.Count(d => d.decoder.Loop.IsSector) + 1;
                    HasPitLoop = _decoders.Any(d => d.decoder.Loop.IsPit);
                }
            }
        }

        /// <summary>
        /// Only Rei2 is handled; other types return null, and the caller then skips photocell
        /// wiring.
        /// </summary>
        private IPhotocell ConnectPhotocell(RaceManagement.Core.Model.Photocell photocell, IDecoderProxy decoderProxy)
        {
            switch (photocell.Type)
            {
                case ExternalPhotocellType.Rei2:
                    var rei2 = _serviceLocator.RootResolutionContext.Resolve<Rei2Photocell>(new { connectionString = photocell.ConnectionString, decoderProxy = decoderProxy });

                    // The connect task is not awaited, so the photocell is returned while still
                    // connecting, and a failed connect does not reach the caller.
                    rei2.Connect().ContinueWith(x =>
                                                {
                                                });

                    return rei2;
            }

            return null;
        }

        /// <summary>
        /// Observers are called while the lock is held, so their handlers run one at a time and
        /// block new subscriptions until they return.
        /// </summary>
        private void NotifyStatusChange(DecoderInfo di)
        {
            lock (_statusObserversLock)
            {
                foreach (var observer in _deviceStatusObservers)
                {
                    observer.OnNext(di);
                }
            }
        }

        /// <summary>
        /// Nothing happens without a finish-line decoder. The finish decoder is queried first, then
        /// each sector and pit decoder in turn. A failure on the finish decoder skips every split,
        /// while a failure on one split is logged and the rest still run.
        /// </summary>
        public async Task GetMissedPassings(int lastPassingTransponder, RawTimeStamp lastPassingRawTimestamp, int lastPassingPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
        {
            List<IDecoderProxy> decoders;
            lock (_readLock)
            {
                // The list is copied under the lock because the awaits below cannot run inside a
                // lock and Initialize may replace _decoders meanwhile.
                decoders = _decoders.Select(x => x.decoder).ToList();
            }

            var finishLineDecoder = decoders.FirstOrDefault(x => x.Loop.IsFinish);

            if (finishLineDecoder != null)
            {
                try
                {
                    await finishLineDecoder.GetMissedPassings(lastPassingTransponder,
                                                              lastPassingRawTimestamp,
                                                              lastPassingPassingNumber,
                                                              toTimestamp,
                                                              toPassingNumber);

                    var oldSplits = decoders.Where(d => d.Loop.IsSector || d.Loop.IsPit).ToList();

                    foreach (var decoder in oldSplits)
                    {
                        try
                        {
                            await decoder.GetMissedPassings(lastPassingTransponder,
                                                            lastPassingRawTimestamp,
                                                            lastPassingPassingNumber,
                                                            toTimestamp,
                                                            toPassingNumber);
                        }
                        catch (Exception e)
                        {
                            _logger.ErrorFormat(e, "Error getting missed passings from loop {0}", decoder.Loop.Name);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat(e, "Error getting missed passings from loop {0}", finishLineDecoder.Loop.Name);
                }
            }
        }

        public async Task<(RaceManagement.Core.Model.Loop,RawTimeStamp)> GetCurrentTimestamp()
        {
            // Reads _decoders without _readLock; with no finish decoder, the default tuple (null
            // loop, default timestamp) is returned.
            var decoder = _decoders.Where(d => d.decoder.Loop.IsFinish).Select(d => d.decoder).FirstOrDefault();
            if (decoder == null)
            {
                return default;
            }
            return ( decoder.Loop, await decoder.GetCurrentTimestamp());
        }

        public void Dispose()
        {
            CleanupDevices();
        }

        /// <summary>
        /// Each decoder's subscriptions are disposed before the decoder, so nothing is forwarded
        /// while it shuts down. Both fields still hold the disposed objects afterwards, and
        /// Initialize replaces _decoders.
        /// </summary>
        private void CleanupDevices()
        {
            if (_decoders != null)
            {
                foreach (var (decoder, subscriptions) in _decoders)
                {
                    subscriptions.ForEach(s => s.Dispose());
                    decoder.Dispose();
                }
            }

            _photocell.subscriptions?.Dispose();
            _photocell.photocell?.Dispose();
        }

        /// <summary>
        /// Acts on whatever list the last Initialize built, in list order, without taking
        /// _readLock; the start and stop methods below work the same way.
        /// </summary>
        public void RestartDevices()
        {
            foreach (var (decoder, _) in _decoders)
            {
                decoder.RestartDevice();
            }
        }

        public void StartDevices()
        {
            foreach (var (decoder, _) in _decoders)
            {
                decoder.Start();
            }
        }

        public void StopDevices()
        {
            foreach (var (decoder, _) in _decoders)
            {
                decoder.Stop();
            }
        }
    }
}
