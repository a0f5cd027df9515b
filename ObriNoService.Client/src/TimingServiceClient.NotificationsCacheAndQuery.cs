/*
 * Connects a message-based timing client to callers in two ways: typed notification streams keyed
 * by message name, and request/response queries matched by a per-request Guid. Each notification
 * key gets one shared subject in _observables, created on first request together with the single
 * _client handler that feeds it. The public properties, the cache-eviction handlers and the
 * memoized variant all go through that registry. Queries send args under a command name and wait
 * for the reply on a per-command subject in _responseSubscribers, filtered by RequestId, with a
 * timeout that becomes an unsuccessful response rather than an exception. CachedQuery keeps
 * successful replies in _cache by command name, SetupCacheHandlers evicts them when related change
 * notifications arrive, and ReportsImpl forwards report commands through the uncached Query path.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        /// <summary>
        /// Holds one cached response together with the type it was stored under, so a lookup asking
        /// for another type misses instead of casting wrongly.
        /// </summary>
        private class CacheEntry
        {
            readonly Type _type;
            readonly object _value;

            CacheEntry(Type type, object value)
            {
                _type = type;
                _value = value;
            }

            /// <summary>
            /// Records typeof(T), the compile-time type at the call site, not the runtime type of
            /// value; CachedQuery stores its TResponse here.
            /// </summary>
            public static CacheEntry Create<T>(T value) => new CacheEntry(typeof(T), value);

            public bool TryGetValue<T>(out T value)
            {
                // Requires an exact type match: asking for a base class or interface of the stored
                // type returns false, which CachedQuery treats as a cache miss and refetches.
                if (typeof(T) != _type)
                {
                    value = default(T);
                    return false;
                }

                value = (T)_value;
                return true;
            }
        }

        /// <summary>
        /// Notification keys in this set are logged at Debug instead of Info, both in
        /// RegisterObservable and in NotifyObservers, so they stay out of Info-level logs.
        /// </summary>
        private static readonly HashSet<string> _debugNotifications = new HashSet<string>
        {
            "N_LOOPSTSCHG",
            "N_FSTCTRCV",
            "N_PASADD",
            "N_DSPSTCHG",
            "N_LPSCHG",
            "N_RESULT",
            "N_SESWEACHG",
            "N_REMDUR",
            "N_SESTIME",
        };

        #region boilerplate members
        /// <summary>
        /// Each getter calls RegisterObservable, so the first read registers the client handler for
        /// the key and every later read returns that same subject.
        /// </summary>
        public IObservable<Contracts.Notification.EventDeleted> EventDeleted
        {
            get { return RegisterObservable<Contracts.Notification.EventDeleted>("N_DELEVT"); }
        }

        public IObservable<Contracts.Notification.SessionAdded> SessionAdded
        {
            get { return RegisterObservable<Contracts.Notification.SessionAdded>("N_ADDSES"); }
        }

        public IObservable<Contracts.Notification.MergeAdded> MergeAdded
        {
            get { return RegisterObservable<Contracts.Notification.MergeAdded>("N_ADDMERG"); }
        }

        public IObservable<Contracts.Notification.MergeUpdated> MergeUpdated
        {
            get { return RegisterObservable<Contracts.Notification.MergeUpdated>("N_UPDMERG"); }
        }

        public IObservable<Contracts.Notification.SessionUpdated> SessionUpdated
        {
            get { return RegisterObservable<Contracts.Notification.SessionUpdated>("N_UPDSES"); }
        }

        public IObservable<Contracts.Notification.SessionPrinted> SessionPrinted
        {
            get { return RegisterObservable<Contracts.Notification.SessionPrinted>("N_UPDSESPRTD"); }
        }

        public IObservable<Contracts.Notification.EventSessionsUpdated> EventSessionsUpdated
        {
            get { return RegisterObservable<Contracts.Notification.EventSessionsUpdated>("N_UPDEVTSES"); }
        }

        public IObservable<Contracts.Notification.EventCompetitorsUpdated> EventCompetitorsUpdated
        {
            get { return RegisterObservable<Contracts.Notification.EventCompetitorsUpdated>("N_UPDEVTCOMPS"); }
        }

        public IObservable<Contracts.Notification.SessionDeleted> SessionDeleted
        {
            get { return RegisterObservable<Contracts.Notification.SessionDeleted>("N_SESDEL"); }
        }

        public IObservable<Contracts.Notification.MergeDeleted> MergeDeleted
        {
            get { return RegisterObservable<Contracts.Notification.MergeDeleted>("N_MERGEDEL"); }
        }

        public IObservable<Contracts.Notification.SessionDurationChanged> SessionDurationChanged
        {
            get { return RegisterObservable<Contracts.Notification.SessionDurationChanged>("N_SESDUR"); }
        }

        public IObservable<Contracts.Notification.SessionTimingConfigurationChanged> SessionTimingConfigurationChanged
        {
            get { return RegisterObservable<Contracts.Notification.SessionTimingConfigurationChanged>("N_SESTIMCFGCHG"); }
        }

        public IObservable<Contracts.Notification.SessionGridChanged> SessionGridChanged
        {
            get { return RegisterObservable<Contracts.Notification.SessionGridChanged>("N_SESGRDCHG"); }
        }

        public IObservable<Contracts.Notification.KartAssigned> KartAssigned
        {
            get { return RegisterObservable<Contracts.Notification.KartAssigned>("N_ASGNKART"); }
        }

        public IObservable<Contracts.Notification.TxMappedKartAssigned> TxMappedKartAssigned
        {
            get { return RegisterObservable<Contracts.Notification.TxMappedKartAssigned>("N_ASGNTXMPKART"); }
        }

        public IObservable<Contracts.Notification.LoopStatusChanged> LoopStateChanged
        {
            get { return RegisterObservable<Contracts.Notification.LoopStatusChanged>("N_LOOPSTSCHG"); }
        }

        public IObservable<Contracts.Notification.ArriveAndDriveRegReceived> ArriveAndDriveRegReceived
        {
            get { return RegisterObservable<Contracts.Notification.ArriveAndDriveRegReceived>("N_ADREGRCVD"); }
        }

        public IObservable<Contracts.Notification.ArriveAndDriveSettingsChanged> ArriveAndDriveSettingsChanged
        {
            get { return RegisterObservable<Contracts.Notification.ArriveAndDriveSettingsChanged>("N_ADSETCHG"); }
        }

        public IObservable<Contracts.Notification.EventCompetitorQueueChanged> EventCompetitorQueueChanged
        {
            get { return RegisterObservable<Contracts.Notification.EventCompetitorQueueChanged>("N_CMPQCHG"); }
        }

        public IObservable<Contracts.Notification.DisplayStateChanged> DisplayStateChanged
        {
            get { return RegisterObservable<Contracts.Notification.DisplayStateChanged>("N_DSPSTCHG"); }
        }

        public IObservable<Contracts.Notification.EflagSettingsChanged> EflagSettingsChanged
        {
            get { return RegisterObservable<Contracts.Notification.EflagSettingsChanged>("N_EFLGSETCHG"); }
        }

        public IObservable<Contracts.Notification.CompetitorAddedToHeats> CompetitorAddedToHeats
        {
            get { return RegisterObservable<Contracts.Notification.CompetitorAddedToHeats>("N_ECADTOHTS"); }
        }

        public IObservable<Contracts.Notification.SessionWeatherChanged> SessionWeatherChanged
        {
            get { return RegisterObservable<Contracts.Notification.SessionWeatherChanged>("N_SESWEACHG"); }
        }

        public IObservable<Contracts.Notification.PenaltySchemeAdded> PenaltySchemeAdded
        {
            get { return RegisterObservable<Contracts.Notification.PenaltySchemeAdded>("N_ADDPENSCHM"); }
        }

        public IObservable<Contracts.Notification.PenaltySchemeUpdated> PenaltySchemeUpdated
        {
            get { return RegisterObservable<Contracts.Notification.PenaltySchemeUpdated>("N_UPDPENSCHM"); }
        }

        public IObservable<Contracts.Notification.ReportImageAdded> ReportImageAdded
        {
            get { return RegisterObservable<Contracts.Notification.ReportImageAdded>("N_ADDRPTIMG"); }
        }

        public IObservable<Contracts.Notification.LeaderboardUpdated> LeaderboardUpdated
        {
            get { return RegisterObservable<Contracts.Notification.LeaderboardUpdated>("N_UPDLDBRD"); }
        }

        public IObservable<Contracts.Notification.ActiveSessionChanged> SessionChanged
        {
            get { return RegisterObservable<Contracts.Notification.ActiveSessionChanged>("N_SES"); }
        }

        public IObservable<Contracts.Notification.MayHaveMissedLaps> MayHaveMissedLaps
        {
            get { return RegisterObservable<Contracts.Notification.MayHaveMissedLaps>("N_MISLAPS"); }
        }

        public IObservable<Contracts.Notification.TimingSettingChanged> TimingSettingChanged
        {
            get { return RegisterObservable<Contracts.Notification.TimingSettingChanged>("N_TMGSETCHG"); }
        }

        public IObservable<Contracts.Notification.EventNumbercolourOverridesChanged> EventNumbercolourOverridesChanged
        {
            get { return RegisterObservable<Contracts.Notification.EventNumbercolourOverridesChanged>("N_EVTCOLOVRDCHG"); }
        }

        public IObservable<Contracts.Notification.TeamDriversChanged> TeamDriversChanged
        {
            get { return RegisterObservable<Contracts.Notification.TeamDriversChanged>("N_TMDRVCHG"); }
        }

        public IObservable<Contracts.Notification.SafetyLightsChanged> SafetyLightsChanged
        {
            get { return RegisterObservable<Contracts.Notification.SafetyLightsChanged>("N_SFTLTSCHG"); }
        }

        public IObservable<Contracts.Notification.SafetyLightChanged> SafetyLightChanged
        {
            get { return RegisterObservable<Contracts.Notification.SafetyLightChanged>("N_SFTLTCHG"); }
        }

        public IObservable<Contracts.Notification.BreakAdded> BreakAdded
        {
            get { return RegisterObservable<Contracts.Notification.BreakAdded>("N_ADDBRK"); }
        }

        public IObservable<Contracts.Notification.BreakUpdated> BreakUpdated
        {
            get { return RegisterObservable<Contracts.Notification.BreakUpdated>("N_UPDBRK"); }
        }

        public IObservable<Contracts.Notification.BreakDeleted> BreakDeleted
        {
            get { return RegisterObservable<Contracts.Notification.BreakDeleted>("N_DELBRK"); }
        }

        public IObservable<Contracts.Notification.DatabaseRestored> DatabaseRestored
        {
            get { return RegisterObservable<Contracts.Notification.DatabaseRestored>("N_DBRESTD"); }
        }

        public IObservable<Contracts.Notification.ExternalEventsChanged> ExternalEventsChanged
        {
            get { return RegisterObservable<Contracts.Notification.ExternalEventsChanged>("N_EXTEVTCHG"); }
        }

        /// <summary>
        /// This key is also subscribed in SetupCacheHandlers with the same type, so both share one
        /// subject; asking for it with a different T would fail the cast in RegisterObservable.
        /// </summary>
        public IObservable<Contracts.Notification.EventTemplateAdded> EventTemplateAdded
        {
            get { return RegisterObservable<Contracts.Notification.EventTemplateAdded>("N_ADDEVTTMPLT"); }
        }

        public IObservable<Contracts.Notification.EventTemplateUpdated> EventTemplateUpdated
        {
            get { return RegisterObservable<Contracts.Notification.EventTemplateUpdated>("N_UPDEVTTMPLT"); }
        }

        public IObservable<Contracts.Notification.EventTemplateDeleted> EventTemplateDeleted
        {
            get { return RegisterObservable<Contracts.Notification.EventTemplateDeleted>("N_DELEVTTMPLT"); }
        }

        public IObservable<Contracts.Notification.ResultUploadStatus> ResultUploadStatus
        {
            get { return RegisterObservable<Contracts.Notification.ResultUploadStatus>("N_UPLDSTSCHG"); }
        }

        #endregion

        /// <summary>
        /// Only closes the connection; the subjects in _observables and _responseSubscribers are
        /// not completed here, so subscribers get no OnCompleted from this call.
        /// </summary>
        public void Dispose()
        {
            _client.Close();
        }

        /// <summary>
        /// Wires invalidation for CachedQuery: each subscription removes the cache entry for one
        /// command when a notification about that data arrives, so the next CachedQuery call for it
        /// goes to the server. It must run while _client is set, because RegisterObservable
        /// registers handlers on it without a null check.
        /// </summary>
        private void SetupCacheHandlers()
        {
            RegisterObservable<Contracts.Notification.PrinterAdded>("N_ADDPRT")
                .Subscribe(_ => _cache.Remove(GetPrintersArgs.Command));

            RegisterObservable<Contracts.Notification.PrinterUpdated>("N_UPDDPRT")
                .Subscribe(_ => _cache.Remove(GetPrintersArgs.Command));

            RegisterObservable<Contracts.Notification.PrinterDeleted>("N_PRTSDEL")
                .Subscribe(_ => _cache.Remove(GetPrintersArgs.Command));

            RegisterObservable<Contracts.Notification.PointSchemeAdded>("N_ADDPTSCHM")
                .Subscribe(_ => _cache.Remove(GetPointSchemesArgs.Command));

            RegisterObservable<Contracts.Notification.PointSchemeUpdated>("N_UPDPTSCHM")
                .Subscribe(_ => _cache.Remove(GetPointSchemesArgs.Command));

            RegisterObservable<Contracts.Notification.RaceClassAdded>("N_ADDRACLS")
                .Subscribe(_ => _cache.Remove(GetRaceClassesArgs.Command));

            RegisterObservable<Contracts.Notification.RaceClassUpdated>("N_UPDCLS")
                .Subscribe(_ => _cache.Remove(GetRaceClassesArgs.Command));

            RegisterObservable<Contracts.Notification.TrackAdded>("N_ADDTRK")
                .Subscribe(_ => _cache.Remove(GetTracksArgs.Command));

            RegisterObservable<Contracts.Notification.TrackUpdated>("N_UPDTRK")
                .Subscribe(_ => _cache.Remove(GetTracksArgs.Command));

            RegisterObservable<Contracts.Notification.TransponderUpdated>("N_UPDTXP")
                .Subscribe(_ => _cache.Remove(GetTranspondersArgs.Command));

            // Import-default changes evict the event template list as well, the same entry the
            // three template notifications below evict.
            RegisterObservable<Contracts.Notification.Import.ImportDefaultsUpdated>("N_IMPDFTCHG")
                .Subscribe(_ => _cache.Remove(GetEventTemplatesArgs.Command));

            RegisterObservable<Contracts.Notification.EventTemplateAdded>("N_ADDEVTTMPLT")
                .Subscribe(_ => _cache.Remove(GetEventTemplatesArgs.Command));

            RegisterObservable<Contracts.Notification.EventTemplateUpdated>("N_UPDEVTTMPLT")
                .Subscribe(_ => _cache.Remove(GetEventTemplatesArgs.Command));

            RegisterObservable<Contracts.Notification.EventTemplateDeleted>("N_DELEVTTMPLT")
                .Subscribe(_ => _cache.Remove(GetEventTemplatesArgs.Command));
        }

        /// <summary>
        /// Returns the cached response for command unless forceReload is set or the entry was
        /// stored under another type. The key is only the command name, so args play no part in the
        /// lookup and calls with different args share one entry.
        /// </summary>
        private async Task<TResponse> CachedQuery<TArgs, TResponse>(string command, TArgs args, bool forceReload)
            where TArgs : CommandArgsBase<TResponse>
            where TResponse : ICommandResponse, new()
        {
            if (!forceReload &&
                _cache.TryGetValue(command, out CacheEntry e) &&
                e.TryGetValue(out TResponse res))
            {
                return res;
            }

            // Uses a 20-second timeout; a timeout or error comes back as a response with Success
            // false rather than an exception, and ends up in the else branch.
            res = await Query<TArgs, TResponse>(command, args, 20).ConfigureAwait(false);

            if (res.Success)
            {
                // Only successful responses are cached, each replacing any earlier entry for the
                // command.
                _cache[command] = CacheEntry.Create(res);
            }
            else
            {
                // A failed refresh drops the old entry, so the next call retries instead of
                // returning stale data.
                _cache.Remove(command);
            }

            return res;
        }


        /// <summary>
        /// Sends args under command and returns a task that completes with the reply whose
        /// RequestId matches, converted to TResponse. On error, or after timeout seconds with no
        /// reply, the task still completes normally, with Success false and Error set, so callers
        /// check Success.
        /// </summary>
        private Task<TResponse> Query<TArgs, TResponse>(string command, TArgs args, int timeout = 20)
            where TArgs : CommandArgsBase<TResponse>
            where TResponse : ICommandResponse, new()
        {

            var tcs = new TaskCompletionSource<TResponse>();

            Subject<TArgs> responseSubscribers;

            // The lock keeps two concurrent first calls for the same command from each creating a
            // subject and each registering a client handler.
            lock (_responseSubscribers)
            {
                // An entry stored for this command under a different TArgs is replaced by a new
                // subject, and a new client handler is registered for it.
                if (!_responseSubscribers.TryGetValue(command, out object entry) || !(entry is Subject<TArgs>))
                {
                    responseSubscribers = new Subject<TArgs>();
                    _responseSubscribers[command] = responseSubscribers;

                    // Without a client there is nowhere to register, so the new subject is
                    // discarded again and the next call repeats the attempt.
                    if (_client == null)
                    {
                        Logger.Warn($"Query<{typeof(TArgs)},{typeof(TResponse)}> cmd: {command}: can register handler _client is null!");
                        responseSubscribers.Dispose();
                        _responseSubscribers.Remove(command);
                    }
                    else
                    {
                        // Replies arrive under the same command name, read as TArgs. The handler
                        // pushes each one into the shared subject, and every pending call for this
                        // command sees it and keeps only its own RequestId.
                        _client.On<TArgs>(command, response =>
                        {
                            Logger.Info($"Query<{typeof(TArgs)},{typeof(TResponse)}>: received response {command} [{response.RequestId}]");
                            responseSubscribers.OnNext(response);
                        });
                    }
                }
                else
                {
                    responseSubscribers = (Subject<TArgs>)entry;
                }
            }

            // A fresh Guid per call is what ties the reply to this call; it is written into args,
            // so the caller's args object is changed.
            var requestId = Guid.NewGuid();
            args.RequestId = requestId;

            try
            {
                // Subscribing before Send means a reply that comes back quickly is not missed.
                // Take(1) ends the subscription after the first match, and Timeout raises
                // TimeoutException through the error callback if no match arrives within timeout
                // seconds, for example 20 seconds with the default.
                responseSubscribers.Where(x => x.RequestId == requestId)
                    .Timeout(TimeSpan.FromSeconds(timeout))
                    .Take(1)
                    .Subscribe(response =>
                    {
                        // An entry exists only when debug logging was on at send time; removing it
                        // keeps _callTimers from holding finished calls.
                        if (_callTimers.TryGetValue(requestId, out var timer))
                        {
                            timer.Stop();
                            Logger.Debug($"Query<{typeof(TArgs)},{typeof(TResponse)}>: received response {command} [{requestId}] - {timer.ElapsedMilliseconds} elapsed");
                            _callTimers.Remove(requestId);
                        }

                        // The reply is of type TArgs; InjectFrom copies it into a new TResponse,
                        // which is why TResponse is constrained to have a parameterless
                        // constructor.
                        var res = new TResponse();
                        res.InjectFrom(response);

                        tcs.SetResult(res);
                    }, ex =>
                    {
                        Logger.Error($"Query<{typeof(TArgs)},{typeof(TResponse)}> cmd: {command} [{requestId}]: {ex}");

                        // Errors, including the timeout, become a response with Success false and
                        // the exception message as Error, so the task completes normally.
                        TResponse error = new TResponse();
                        error.Success = false;
                        error.Error = ex.Message;

                        tcs.SetResult(error);
                    });

                if (Logger.IsDebugEnabled)
                {
                    // Started after Subscribe and before Send, so the stopwatch covers the round
                    // trip and is already stored when the reply callback looks it up.
                    _callTimers[requestId] = Stopwatch.StartNew();
                }

                // With no client the request is not sent; the subject for this command is disposed
                // and removed, so the next call builds a new one.
                if (_client == null)
                {
                    Logger.Warn($"Query<{typeof(TArgs)},{typeof(TResponse)}> cmd: {command}: can't send - _client is null!");
                    responseSubscribers.Dispose();
                    _responseSubscribers.Remove(command);
                }
                else
                {
                    Logger.Info($"Executing command {command} [{requestId}]");
                    _client.Send(command, args);
                }
            }
            catch (TimeoutException)
            {
                TResponse error = new TResponse();
                error.Success = false;
                error.Error = "Operation timed out";

                Logger.Error($"Query<{typeof(TArgs)},{typeof(TResponse)}> cmd: {command} [{requestId}]: Operation timed out");

                tcs.SetResult(error);
            }

            // Returned before any reply arrives; it completes later from the success or error
            // callback above.
            return tcs.Task;

        }

        /// <summary>
        /// Returns the one Subject&lt;T&gt; for key, creating it and its client handler on first
        /// use. Being a plain Subject, it drops messages that arrive while nothing is subscribed,
        /// and a late subscriber sees only later messages. A key must always be requested with the
        /// same T, and through this method rather than RegisterMemoizedObservable, since both share
        /// _observables and the cast below assumes the stored type.
        /// </summary>
        private IObservable<T> RegisterObservable<T>(string key)
        {
            if (!(_observables.TryGetValue(key, out object e)))
            {
                Subject<T> observable = new Subject<T>();
                _observables[key] = observable;

                _client.On<T>(key, args =>
                {
                    if (_debugNotifications.Contains(key))
                    {
                        Logger.Debug($"Handling message {key}");
                    }
                    else
                    {
                        Logger.Info($"Handling message {key}");
                    }

                    // Times only the OnNext fan-out, not the logging above; subscribers run
                    // synchronously inside OnNext, so the measured time is their combined work.
                    Stopwatch sw = Stopwatch.StartNew();

                    observable.OnNext(args);

                    sw.Stop();

                    // A delivery taking more than 250 ms, say 300 ms, is logged at Info with its
                    // duration; exactly 250 ms is not.
                    if (sw.ElapsedMilliseconds > 250)
                    {
                        Logger.InfoFormat("{0} notification took {1}ms", key, sw.ElapsedMilliseconds);
                    }
                });

                return observable;
            }

            return (Subject<T>)e;
        }

        /// <summary>
        /// Like RegisterObservable, but backed by a BehaviorSubject, so a new subscriber first gets
        /// the latest value. Before any notification arrives, that value is default(T), which is
        /// null for reference types, so subscribers must allow for it.
        /// </summary>
        private IObservable<T> RegisterMemoizedObservable<T>(string key)
        {
            if (!(_observables.TryGetValue(key, out object e)))
            {
                BehaviorSubject<T> observable = new BehaviorSubject<T>(default(T));
                _observables[key] = observable;

                // Each message goes through NotifyObservers, whose OnNext also updates the
                // BehaviorSubject's current value for later subscribers.
                _client.On<T>(key, args => NotifyObservers(observable, key, args));

                return observable;
            }

            // Same cast rule as RegisterObservable: the key must have been registered here with
            // the same T.
            return (BehaviorSubject<T>)e;
        }

        /// <summary>
        /// Shared by the memoized streams. Logging level and the 250 ms slow-observer report match
        /// RegisterObservable.
        /// </summary>
        private void NotifyObservers<T>(IObserver<T> observable, string key, T args)
        {

            // Unlike RegisterObservable, the stopwatch starts before the log call, so the reported
            // time includes the logging.
            Stopwatch sw = Stopwatch.StartNew();

            if (_debugNotifications.Contains(key))
            {
                Logger.Debug($"Handling message {key}");
            }
            else
            {
                Logger.Info($"Handling message {key}");
            }

            observable.OnNext(args);

            sw.Stop();

            if (sw.ElapsedMilliseconds > 250)
            {
                Logger.InfoFormat("{0} notification took {1}ms", key, sw.ElapsedMilliseconds);
            }
        }

        public partial class ReportsImpl : IReports
        {
            /// <summary>
            /// Supplies Query for the report calls, which are not cached and use its default
            /// 20-second timeout.
            /// </summary>
            private readonly TimingServiceClient _tsc;

            public ReportsImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }

            /// <summary>
            /// Each tuple becomes a PrintOption with Item1 as printer name and Item2 as copy count,
            /// so ("Office", 2) asks for two copies on the printer named Office. The Select runs
            /// eagerly through ToArray, so a null numberOfCopies throws ArgumentNullException from
            /// this call itself rather than inside the returned task.
            /// </summary>
            public Task<PrintResultArgs.Response> PrintResult(int[] sessionIds, ReportOutput output,
                IEnumerable<Tuple<string, int>> numberOfCopies, bool includeLaptimes, bool ignoreAdjustments, ClassFilterInfo[] classFilter, bool? separateResultByClass)
            {
                return _tsc.Query<PrintResultArgs, PrintResultArgs.Response>(
                    PrintResultArgs.Command,
                    new PrintResultArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = numberOfCopies.
                            Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray(),
                        IncludeLaptimes = includeLaptimes,
                        IgnoreAdjustments = ignoreAdjustments,
                        ClassFilter = classFilter,
                        SeparateResultByClass = separateResultByClass
                    });
            }

            /// <summary>
            /// Uses the same tuple-to-PrintOption mapping as PrintResult, with the same eager
            /// evaluation; the ids, sort order and output are passed through unchanged, and the
            /// reply is matched by RequestId in Query.
            /// </summary>
            public Task<PrintCompetitorResultArgs.Response> PrintCompetitorResult(int eventId, int[] eventCompetitorIds, int[] sessionIds, bool hideSectorTimes, CompetitorResultSort sortOrder, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions)
            {
                return _tsc.Query<PrintCompetitorResultArgs, PrintCompetitorResultArgs.Response>(
                    PrintCompetitorResultArgs.Command,
                    new PrintCompetitorResultArgs
                    {
                        EventId = eventId,
                        EventCompetitorIds = eventCompetitorIds,
                        SessionIds = sessionIds,
                        HideSectorTimes = hideSectorTimes,
                        SortOrder = sortOrder,
                        Output = output,
                        PrinterOptions = printerOptions.
                            Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }
        }
    }
}
