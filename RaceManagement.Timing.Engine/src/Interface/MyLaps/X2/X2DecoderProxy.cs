/*
 * Connects one timing loop to a shared X2 connection. It looks up the configured loop name in the
 * background to get a loop id and device id, then filters the connection's passing, first-contact,
 * aux, status and configuration streams down to that loop or device and maps them into the
 * engine's record types. Every public stream waits behind an initialized flag, so nothing flows
 * until the lookup succeeds. Connect watches connection-state changes and, on each connect,
 * measures the offset between the local clock and the X2 server clock, repeating every 15 minutes;
 * passing and aux local times use that offset. The status pipelines also fill a key/value map
 * exposed as device info, and Disconnect or Dispose releases the timer and the subscriptions.
 */
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using MylapsSDK.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using AuxInputFlag = ObriNo.Core.Enums.AuxInputFlag;
using PassingSource = ObriNo.Core.Enums.PassingSource;
using Loop = RaceManagement.Core.Model.Loop;
using log4net;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using SYNCMETHOD = MylapsSDK.MylapsSDKLibrary.SYNCMETHOD;
using LoopTriggerNotification = RaceManagement.Timing.Engine.Model.LoopTriggerNotification;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.X2
{
    public class X2DecoderProxy : IDecoderProxy
    {
        private readonly IX2Connection _x2Connection;
        private readonly ILogger _logger;
        private readonly ILog _decoderMessageLog;
        /// <summary>
        /// Starts at uint.MaxValue and is replaced by the real id once the lookup finds the loop;
        /// the gate in WhenInitialized keeps the loop filters from running against the starting
        /// value.
        /// </summary>
        private uint? _loopId = uint.MaxValue;
        private long _deviceId;
        /// <summary>
        /// Local UTC minus X2 server time, written by CalculateSystemTimeOffset. It stays null
        /// until the first successful reading, and GetLocalTime then uses the raw X2 time.
        /// </summary>
        private TimeSpan? _timeOffset;
        /// <summary>
        /// Raw loop noise from the latest loop status; StatusChanged writes it and PassingReceived
        /// stamps it onto every passing record it builds.
        /// </summary>
        private double _noise;
        private IDisposable _timeSyncTimer;
        /// <summary>
        /// Set by ConnectionStatus from the loop configuration and read by StatusChanged to decide
        /// whether a silent track sensor counts as lost, so it only takes effect while
        /// ConnectionStatus has a subscriber.
        /// </summary>
        private bool _hasLoopTrigger = false;
        /// <summary>
        /// A BehaviorSubject replays its latest value, so subscribers that arrive after the lookup
        /// succeeds pass the gate at once, and earlier ones wait for the true value.
        /// </summary>
        private readonly BehaviorSubject<bool> _initialized = new BehaviorSubject<bool>(false);
        private readonly Subject<ConnectionError> _connectionError = new Subject<ConnectionError>();
        private readonly Subject<RawTimeStamp?> _startTriggerSubject = new Subject<RawTimeStamp?>();
        private readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        /// <summary>
        /// Filled as a side effect of the StatusChanged pipelines and read through DeviceInfo and
        /// ConnectionDetails; its entries change only while those pipelines have subscribers.
        /// </summary>
        private readonly IDictionary<string, string> _decoderInfo = new Dictionary<string, string>();

        public X2DecoderProxy(IX2Connection x2Connection, ILogger logger, Loop loop, string connectionDetails)
        {
            _x2Connection = x2Connection;
            _logger = logger;
            _decoderMessageLog = LogManager.GetLogger("Decoder");
            Loop = loop;
            X2LoopName = connectionDetails;
            // The lookup runs without being awaited, so the constructor returns before the loop id
            // is known; the streams rely on _initialized rather than on this call finishing.
            GetLoopId().NotAwaited(logger);
            _decoderInfo["Type"] = "X2";
            _decoderInfo["Loop"] = X2LoopName;
        }

        /// <summary>
        /// Resolves X2LoopName to one loop. With a single match it takes that loop. With several
        /// matches it takes the one online loop, or failing that the one sync-OK loop. Example:
        /// three same-named loops, two online and one sync-OK, has an online count of 2, so the
        /// sync-OK loop is chosen. With no match, or no single winner, it reports a connection
        /// error.
        /// </summary>
        private async Task GetLoopId()
        {
            try
            {
                var loops = (await _x2Connection.GetLoops()).Where(l => l.LoopName == X2LoopName).ToList();
                X2Loop? theLoop = null;
                if (loops.Count > 1)
                {
                    _logger.Warn($"{loops.Count} loops found with loop name {X2LoopName}");
                    var onlineLoops = loops.Where(l => l.IsOnline).Select(x => (X2Loop?)x).ToList();
                    if (onlineLoops.Count == 1)
                    {
                        theLoop = onlineLoops[0];
                    }
                    else
                    {
                        var validToLoops = loops.Where(l => l.IsSyncOk).Select(x => (X2Loop?)x).ToList();
                        if (validToLoops.Count == 1)
                        {
                            theLoop = validToLoops[0];
                        }
                    }
                }
                else
                {
                    theLoop = loops.Select(x => (X2Loop?)x).FirstOrDefault();
                }
                if (theLoop.HasValue)
                {
                    _loopId = theLoop.Value.LoopId;
                    _deviceId = theLoop.Value.DeviceId;
                    _initialized.OnNext(true);
                }
                else
                {
                    var msg = $"Loop {X2LoopName} not found.  Please check X2 configuration.";
                    _logger.Error(msg);
                    _connectionError.OnNext(new ConnectionError(Loop, msg));
                    // Leaves the gate closed, so every stream built with WhenInitialized stays
                    // silent for this loop.
                    _initialized.OnNext(false);
                }

            }
            catch (Exception e)
            {
                _logger.Error("Unable to get loops", e);
                _connectionError.OnNext(new ConnectionError(Loop, $"Unable to get loops!!! {e.Message}"));
            }
        }

        public string X2LoopName { get; }

        /// <summary>
        /// Each connection-state notification updates IsConnected. The returned task ignores the
        /// first notification and completes with the value of the next one, so it completes only
        /// after the state has changed at least once after subscribing.
        /// </summary>
        public Task<bool> Connect()
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                bool first = true;

                _disposables.Add(_x2Connection.ConnectionStateChanged.Subscribe(async (connected) =>
                {
                    try
                    {
                        _decoderMessageLog.Info($"Loop: {_loopId} [{Loop.Code}] ConnectionStatus changed to {(connected ? "connected" : "disconnected")}");
                        IsConnected = connected;

                        // Skipping the first notification means the task settles on a later state
                        // change rather than on the first value the connection delivers.
                        if (!first && !tcs.Task.IsCompleted)
                        {
                            tcs.SetResult(connected);
                        }

                        if (connected)
                        {
                            // bin previous timer if exists
                            _timeSyncTimer.SafeDispose();

                            await Task.Run(async () =>
                            {
                                await CalculateSystemTimeOffset();
                            });

                            // calculate the clock offset everyt 15 minutes
                            _timeSyncTimer =
                              Observable
                                  .Interval(TimeSpan.FromMinutes(15))
                                  .Subscribe(async (x) =>
                                  {
                                      await CalculateSystemTimeOffset();
                                  });
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error handling connect callback", e);
                    }
                    // This sits outside the try, so the first notification clears the flag even
                    // when its handling throws.
                    first = false;
                }, e =>
                {
                    _decoderMessageLog.Error("ConnectionStatus subscription errored", e);
                },
                () =>
                {
                    _decoderMessageLog.Debug("ConnectionStatus subscription completed");
                }));
            }
            catch (Exception e)
            {
                _logger.Error("Unable to connect to decoder", e);
                // Only reached if subscribing itself throws; later handler errors are logged and
                // never fail the task.
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Turns X2 server time into seconds since the Unix epoch. Example: 1970-01-01 00:01:00 UTC
        /// gives 60.0. A null server time gives RawTimeStamp.Zero.
        /// </summary>
        public async Task<RawTimeStamp> GetCurrentTimestamp()
        {
            var serverTime = await _x2Connection.CurrentSystemTime;
            return serverTime == null ? RawTimeStamp.Zero : new RawTimeStamp(serverTime.Value.Subtract(_epoch).TotalSeconds);
        }

        private async Task<TimeSpan?> CalculateSystemTimeOffset()
        {
            try
            {
                var x2Time = await _x2Connection.CurrentSystemTime;
                var systemTime = DateTime.UtcNow;
                // The offset field is assigned only when a server time was read, so a null reading
                // keeps the previous offset. Example: local 12:00:00.500 against X2 12:00:00.200
                // stores +300 ms.
                var delta = x2Time == null ? (TimeSpan?)null : (_timeOffset = systemTime - x2Time.Value);

                var x2TimeStr = x2Time == null ? "" : x2Time.Value.ToString("HH:mm:ss.fff");

                _decoderMessageLog.Info($"Loop {_loopId} [{Loop.Code}] - X2 time offset: {(delta == null ? "null" : ((long)(delta.Value.TotalMilliseconds)) + "ms")} X2 time: {x2TimeStr}, systemTime: {systemTime.ToString("HH:mm:ss.fff")}");

                return delta;
            }
            catch (Exception e)
            {
                _logger.Error($"Loop {_loopId} [{Loop.Code}] - Error calculating clock offset", e);
                return null;
            }
        }

        /// <summary>
        /// Also clears the field so a later Connect starts from no timer; the shared connection
        /// itself is left open.
        /// </summary>
        public void Disconnect()
        {
            _timeSyncTimer.SafeDispose();
            _timeSyncTimer = null;
            _disposables.ForEach(d => d.Dispose());
            _disposables.Clear();
        }

        public Loop Loop { get; }
        public bool IsConnected { get; private set; }

        public int Noise { get; }

        /// <summary>
        /// This builds a new pipeline on every property read; each one is filtered to the resolved
        /// loop id and carries the noise value that was current when the passing arrived.
        /// </summary>
        public IObservable<PassingRecord> PassingReceived =>
           WhenInitialized(
            _x2Connection.PassingReceived
               .Where(x => x.LoopID == _loopId)
               .Select(p =>
               {
                   return new PassingRecord(Loop, (int)p.ID, (int)p.TransponderID, CreateTimestamp(p.UTCTime), GetLocalTime(p.UTCTimeAsDateTime),
                       (short)p.Hits, p.GetStrength(), p.IsLowBattery(), true, true, p.UTCTime / 1000000.0,
                       p.IsResend() || p.IsDeviceResend(), MapTransponderTypeToSource(p.GetTransponderType()), _noise);
               }));
        /// <summary>
        /// Integer division truncates, so 1234567 becomes 1234 before the RawTimeStamp is built.
        /// </summary>
        private static RawTimeStamp CreateTimestamp(long utcTimestamp)
        {
            return new RawTimeStamp(utcTimestamp / 1000);
        }

        public IObservable<FirstContact> FirstContactReceived =>
                        WhenInitialized(
                          _x2Connection.FirstContactReceived
                             .Where(x => x.LoopID == _loopId)
                             .Select(p => new FirstContact(Loop, (int)p.TransponderID, CreateTimestamp(p.UTCTime), MapTransponderTypeToSource(p.GetTransponderType()), p.IsResend()))
                             );

        /// <summary>
        /// Aux messages are matched by device id rather than loop id, and messages whose channel
        /// has no loop mapping are dropped.
        /// </summary>
        public IObservable<AuxMessage> AuxMessageReceived =>
             WhenInitialized(
                   _x2Connection.AuxMessageReceived
                .Where(x => x.DeviceID == _deviceId)
                .Select(x => new { AuxMessage = x, Channel = MapChannel(x.GetChannel()) })
                .Where(x => x.Channel != AuxChannel.None)
                .Select(x => new AuxMessage(Loop, (int)x.AuxMessage.ID, MapChannel(x.AuxMessage.GetChannel()), CreateTimestamp(x.AuxMessage.UTCTime), GetLocalTime(x.AuxMessage.UTCTimeAsDateTime), true, true, x.AuxMessage.UTCTime / 1000000.0, x.AuxMessage.IsResend() || x.AuxMessage.IsDeviceResend(), AuxInputFlag.None, 0))
            );

        /// <summary>
        /// Compares the channel's decimal text with the loop's configured channel strings, in the
        /// order shown; the first match wins. Example: byte 3 becomes "3", and if both photocell
        /// settings were "3" it maps to PhotocellCell1.
        /// </summary>
        private AuxChannel MapChannel(byte channel)
        {
            var channelStr = channel.ToString();

            if (string.Equals(Loop.Photocell1Channel, channelStr))
                return AuxChannel.PhotocellCell1;
            if (string.Equals(Loop.Photocell2Channel, channelStr))
                return AuxChannel.PhotocellCell2;
            if (string.Equals(Loop.ManTriggerChannel, channelStr))
                return AuxChannel.Manual;
            if (string.Equals(Loop.TimeSyncChannel, channelStr))
                return AuxChannel.TimeSync;

            _logger.Warn("Unmapped aux event " + channelStr + " ignored");
            return AuxChannel.None;
        }

        public void AcknowledgePassing()
        {
        }

        public void Start()
        {
        }
        public void Stop()
        {
        }

        public IObservable<TimingDeviceStatus> StatusChanged
        {
            get
            {
                // Emits one all-null pair and completes. It is put in front of both status streams
                // so CombineLatest can emit before either a device status or a loop status has
                // arrived.
                IObservable<Tuple<DeviceStatus, LoopStatus>> start =
                    Observable.Create<Tuple<DeviceStatus, LoopStatus>>(
                        o =>
                        {
                            o.OnNext(Tuple.Create<DeviceStatus, LoopStatus>(null, null));
                            o.OnCompleted();
                            return Disposable.Empty;
                        });
                var statusSource =
                    start.Concat(_x2Connection.DecoderStatusChanged
                        .Where((x => x != null && x.DeviceID == _deviceId))
                        .Select(x => Tuple.Create<DeviceStatus, LoopStatus>(x, null))).CombineLatest(
                        start.Concat(_x2Connection.LoopStatusChanged
                            .Where(l => l != null && l.LoopID == _loopId)
                            .Select(x => Tuple.Create<DeviceStatus, LoopStatus>(null, x))), (ds, ls) => Tuple.Create(ds.Item1, ls.Item2)).Select((x) =>
                        {
                            _decoderInfo["Voltage"] = x.Item1?.GetVoltage().ToString();
                            // With no device status yet this stores just the degree suffix, and
                            // Voltage and Satellites become null entries.
                            _decoderInfo["Temperature"] = $"{x.Item1?.GetTemperature()}°C";
                            _decoderInfo["GPS"] = x.Item1 != null && x.Item1.IsGpsOk() ? "OK" : "Not Connected";
                            _decoderInfo["Satellites"] = x.Item1?.GetSatellitesInUse().ToString();
                            _decoderInfo["Noise dBm"] = x.Item2?.GetNoiseTranx().ToString();

                            var syncStatus = _x2Connection.SystemTimeSyncStatus;

                            _decoderInfo["Server Time sync"] = syncStatus.IsSyncd ? "OK" : "NOT SYNCHRONIZED!";
                            // Sync methods not listed here leave the previous Time sync entry
                            // unchanged.
                            switch (syncStatus.SyncSource)
                            {
                                case SYNCMETHOD.SM_NTP:
                                    _decoderInfo["Time sync"] = "NTP";
                                    break;
                                case SYNCMETHOD.SM_GPS:
                                    _decoderInfo["Time sync"] = "GPS";
                                    break;
                                case SYNCMETHOD.SM_NONE:
                                    _decoderInfo["Time sync"] = "RTC";
                                    break;
                            }

                            // A missing loop status counts as noise 0, which MapNoise turns into
                            // 284.
                            _noise = x.Item2?.GetNoiseTranx() ?? 0;
                            var noise = MapNoise(_noise);

                            return new
                            {
                                Noise = noise,
                                Quality = MylapsSettings.CalculateLoopQuality((int)noise),
                                GpsLocked = x.Item1 != null && x.Item1.IsGpsOk(),
                                GpsSynced = x.Item1 != null && x.Item1.IsGpsOk(),
                                SatellitesInUse = x.Item1?.GetSatellitesInUse(),
                                Temperature = x.Item1?.GetTemperature(),
                                Voltage = x.Item1?.GetVoltage(),
                                Connected = true,
                                ServerSyncError = !syncStatus.IsSyncd,
                            };
                        });

                // This seed lets the combined status emit before any loop trigger arrives. Its
                // DateTime.MinValue time is older than five minutes, so if the loop has triggers
                // and none has been received, the track sensor is reported lost at once.
                var lastNotification = new LoopTriggerNotification(Loop, 0, 0, DateTime.MinValue.ToUniversalTime(), 0, false, 0);

                return WhenInitialized(
                    statusSource.CombineLatest(new[] { lastNotification }.ToObservable().Concat(_x2Connection.LoopTriggerMessageReceived
                        .Where(x => x.LoopID == _loopId)
                        .Select((lt) =>
                        {
                            _decoderInfo["Track temp"] = $"{lt.GetTemperature()}°C";
                            _decoderInfo["Trigger"] = $"strength: {MapNoise(lt.GetStrength())} ({lt.GetStrength()}dBm), last msg: {lt.UTCTimeAsDateTime.ToLocalTime():HH:mm:ss}";

                            return new LoopTriggerNotification(Loop, lt.TriggerID, lt.UTCTime, lt.UTCTimeAsDateTime,
                                lt.GetStrength(), lt.HasLowStrengthWarning(), lt.GetTemperature());
                        })), (ds, lt) =>
                        {
                            var trackSensorLost = false;
                            var trackSensorError = "";
                            if (_hasLoopTrigger)
                            {

                                // This check runs only when a new status or trigger arrives, not
                                // on a timer, so a sensor that goes quiet is flagged at the next
                                // upstream emission.
                                if (lt.UtcDateTime < DateTime.UtcNow.AddMinutes(-5))
                                {

                                    trackSensorLost = true;
                                    trackSensorError = $"No signal from track sensor since {lt.UtcDateTime.ToLocalTime():HH:mm}";
                                    _decoderInfo["WARNING"] = trackSensorError;

                                }
                            }
                            var serverSyncError  = false;
                            var serverSyncErrorStr = "";
                            // A lost track sensor takes precedence: its warning stays in device
                            // info and the server-sync check is skipped, so the reported error
                            // text is the track message.
                            if (!trackSensorLost)
                            {
                                if (ds.ServerSyncError)
                                {
                                    serverSyncError = true;
                                    serverSyncErrorStr = "Server time not synchronised.  Please check X2 Servr GPS connection";
                                    _decoderInfo["WARNING"] = serverSyncErrorStr;
                                }
                                else
                                {
                                    serverSyncError = false;
                                    serverSyncErrorStr = string.Empty;
                                    _decoderInfo.Remove("WARNING");
                                }
                            }

                            return new TimingDeviceStatus(ds.Noise, ds.Quality, ds.GpsLocked, ds.GpsSynced, ds.SatellitesInUse, ds.Temperature, ds.Voltage, lt.Temperature,
                                true, false, trackSensorLost || serverSyncError, string.IsNullOrWhiteSpace(trackSensorError) ? serverSyncErrorStr : trackSensorError);
                        })

                );
            }
        }

        /// <summary>
        /// A loop is matched by id, or by name if the id is null, in each configuration update. The
        /// result is true only while that loop is online and the connection is up, and nothing is
        /// emitted until both sources have produced a value.
        /// </summary>
        public IObservable<bool> ConnectionStatus => WhenInitialized(
            _x2Connection.LoopConfigurationChanged
                .Select(x => x.FirstOrDefault(l => _loopId == null ? l.Name == X2LoopName : l.ID == _loopId))
                .Where(l => l != null)
                .Select(l =>
                {
                    // Shared with StatusChanged; a loop with no configured triggers never reports
                    // a lost track sensor.
                    _hasLoopTrigger = l.GetLoopTriggers() > 0;
                    return l.IsOnline();
                })
                .CombineLatest(_x2Connection.ConnectionStateChanged, (ls, ss) => ss && ls)
            );

        /// <summary>
        /// The second flag is true when at least one satellite is in use; the two zero arguments
        /// are passed as they stand.
        /// </summary>
        public IObservable<GpsState> GpsStatusChanged => WhenInitialized(
            _x2Connection.DecoderStatusChanged
                .Where((x => x != null && x.DeviceID == _deviceId))
                .Select(x => new GpsState(x.IsGpsOk(), x.GetSatellitesInUse() > 0, 0, 0, x.GetSatellitesInUse())));

        /// <summary>
        /// Joins the device-info map into one "Key: Value" line per entry, in dictionary order.
        /// </summary>
        public string ConnectionDetails => string.Join(Environment.NewLine, DeviceInfo.Select(x => x.Key + ": " + x.Value));

        public IDictionary<string, string> DeviceInfo => _decoderInfo;

        public DecoderVersion Version => default(DecoderVersion);

        public bool CanResyncPassings => true;

        /// <summary>
        /// Forwards only the start timestamp to the connection; the X2 connection decides the range
        /// it resends.
        /// </summary>
        public Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
        {
            return _x2Connection.GetMissedPassings(fromTimestamp);
        }

        /// <summary>
        /// Waits for the first true on _initialized, drops that value, then subscribes to the
        /// source through Concat. The source is therefore not subscribed at all until the loop
        /// lookup succeeds.
        /// </summary>
        private IObservable<T> WhenInitialized<T>(IObservable<T> observable)
        {
            return _initialized.Where(x => x).Take(1).Select(_ => default(T)).IgnoreElements().Concat(observable);
        }

        public void RestartDevice()
        {
        }

        /// <summary>
        /// Adds the measured clock offset to the X2 UTC time, then converts to local time. Example:
        /// 12:05:00.000 with a +300 ms offset becomes 12:05:00.300 before conversion.
        /// </summary>
        private DateTime GetLocalTime(DateTime utcPassingTimestamp)
        {
            if (_timeOffset == null)
            {
                _logger.Warn($"Loop {_loopId} [{Loop.Code}] - GetLocalTime: No X2 time offset - using X2 timestamp");
            }

            var utcTime = _timeOffset == null ? utcPassingTimestamp : utcPassingTimestamp + _timeOffset.Value;
            return utcTime.ToLocalTime();
        }
        /// <summary>
        /// Linear map from dBm, clamped at 0 and rounded. Example: -90 gives -257.14 + 284 = 26.86,
        /// so 27; anything at or below about -99.4 dBm gives 0.
        /// </summary>
        private double MapNoise(double noiseInDBm)
        {
            return Math.Round(Math.Max(0, 2.857142857142857 * noiseInDBm + 284.0));
        }


        public IObservable<ConnectionError> ConnectionError => _connectionError;
        public IObservable<RawTimeStamp?> StartTrigger => _startTriggerSubject;


        /// <summary>
        /// The raw value is cast straight to the SDK enum; any type not listed, including values
        /// outside the enum, maps to EidsGeneric.
        /// </summary>
        private static PassingSource MapTransponderTypeToSource(uint txType)
        {
            switch ((TRANSPONDERTYPE)txType)
            {
                case TRANSPONDERTYPE.TRANSPONDERTYPE_HAFNIUM_A:
                    return PassingSource.MyLapsGeneric;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_HAFNIUM_B:
                    return PassingSource.MyLapsHafniumB;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_BETA:
                    return PassingSource.MyLapsBeta;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_STANDARD:
                    return PassingSource.EidsStandard;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_NXT:
                    return PassingSource.EidsNxt;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_NXT_A:
                    return PassingSource.EidsNxtA;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_NXT_B:
                    return PassingSource.EidsNxtB;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_NXT_C:
                    return PassingSource.EidsNxtC;
                case TRANSPONDERTYPE.TRANSPONDERTYPE_EIDS_LATEST:
                    return PassingSource.EidsLatest;
                default:
                    return PassingSource.EidsGeneric;
            }
        }

        /// <summary>
        /// Same as Disconnect; the subjects held by this class are not completed here.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
