/*
 * Keeps a remote statistics service in step with local events. Six event-change messages are
 * handled on the thread pool: each flags the event as queued in the database and pushes its id
 * onto a stack. A long-running loop serves those ids first, then retries that are due, then ids
 * found by a one-off startup scan of recent unsynced events. Each upload builds a stats model and
 * hashes it. It posts the model only when the hash differs from the stored one, then records the
 * sync time and hash. Failures are logged, the event is flagged again and a retry is scheduled
 * with backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privenex.Licencing;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports
{
    public class ClientAdminClient : IClientAdminClient, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        private readonly IServiceLocator _serviceLocator;
        private readonly List<IDisposable> _subscriptions;
        private readonly ILicense _licence;
        /// <summary>
        /// Created on the first upload and set back to null after any failed upload, so the next
        /// upload builds a new client.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Holds ids pushed by message handlers. The loop pops them newest first, and the same id
        /// can be on the stack more than once.
        /// </summary>
        private ConcurrentStack<int> _eventStack = new ConcurrentStack<int>();
        /// <summary>
        /// Filled once by FindUnprocessedEvents. Its ids are served only when there is no
        /// message-driven id and no retry is due.
        /// </summary>
        private ConcurrentStack<int> _backgroundProcessingStack = new ConcurrentStack<int>();
        /// <summary>
        /// Holds at most one entry per event, because every upload removes that event's entries
        /// before it may add one. Only the processing loop reads or changes this list.
        /// </summary>
        private List<FailedRequest> _failedUploads = new List<FailedRequest>();

        public ClientAdminClient(IServiceLocator serviceLocator, IMessenger messenger, ILogger logger, ILicense licence)
        {
            _serviceLocator = serviceLocator;
            _messenger = messenger;
            _logger = logger;
            _licence = licence;
            // All handlers observe on the thread pool, so QueueUpdate can run while the processing
            // loop is running. EventChanged is the only message that carries the id inside an
            // Event object.
            _subscriptions = new List<IDisposable>()
                                  {
                                      _messenger.Register<SessionResultSavedMessage>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.EventId)),
                                      _messenger.Register<MergeResultSavedMessage>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.EventId)),
                                      _messenger.Register<EventCreated>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.EventId)),
                                      _messenger.Register<EventChanged>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.Event.Id)),
                                      _messenger.Register<EventDeleted>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.EventId)),
                                      _messenger.Register<EventScheduleChanged>()
                                                .ObserveOn(ThreadPoolScheduler.Instance)
                                                .Subscribe(m => QueueUpdate(m.EventId)),
                                  };
            var ct = new CancellationTokenSource();

            // Wrapping the cancel call as a disposable lets Dispose stop both background tasks
            // together with the subscriptions.
            _subscriptions.Add(new DisposableAction(() => ct.Cancel()));

            StartProcessor(ct.Token);
        }

        /// <summary>
        /// Disposes each subscription, including the cancel action, then clears the list, so a
        /// second call has nothing left to dispose.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.ForEach(d => d.SafeDispose());
            _subscriptions.Clear();
        }

        private void StartProcessor(CancellationToken token)
        {
            // The queue loop gets a dedicated long-running task, and the startup scan runs on the
            // pool. Both observe the same token.
            Task.Factory.StartNew(async () => await ProcessQueue(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Run(async () => await FindUnprocessedEvents(token), token);
        }

        /// <summary>
        /// Runs one upload per pass at most, chosen in this priority: message-driven id, then the
        /// most overdue due retry, then a background id. It waits a random 0.5 to 5 s after a
        /// message-driven upload and 0.5 to 20 s otherwise, including passes that do nothing. The
        /// upper bound of Random.Next is exclusive.
        /// </summary>
        private async Task ProcessQueue(CancellationToken token)
        {
            var rnd = new Random();

            while (!token.IsCancellationRequested)
            {
                TimeSpan sleep;
                int eventId;

                if(_eventStack.TryPop(out eventId))
                {
                    await UploadStatistics(eventId, 1);

                    sleep = TimeSpan.FromMilliseconds(rnd.Next(500, 5000));
                }
                else
                {
                    // NextRetryTime is stored in UTC, so it is compared with UtcNow.
                    var retryRequests = _failedUploads.Where(x => x.NextRetryTime <= DateTime.UtcNow).ToList();

                    if(retryRequests.Count > 0)
                    {
                        // Only the earliest due retry runs in a pass. Passing RetryCount + 1 makes
                        // the backoff grow: a request that failed as attempt 2 retries as attempt
                        // 3 and, if that fails too, waits 8 minutes.
                        var nextItem = retryRequests.OrderBy(x => x.NextRetryTime).First();
                        // Flagging the event as queued keeps it in the startup scan's query
                        // results until UpdateSyncStats clears the flag.
                        TrySetEventAsQueued(nextItem.EventId);
                        await UploadStatistics(nextItem.EventId, nextItem.RetryCount + 1);
                    }
                    else if(_backgroundProcessingStack.TryPop(out eventId))
                    {
                        TrySetEventAsQueued(eventId);
                        await UploadStatistics(eventId, 1);
                    }

                    sleep = TimeSpan.FromMilliseconds(rnd.Next(500, 20000));
                }

                try
                {
                    // A cancellation during the wait is swallowed, and the while condition then
                    // ends the loop.
                    await Task.Delay(sleep, token);
                }
                catch(TaskCanceledException)
                {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift items not yet visited.
        /// </summary>
        private void RemoveFailedItemsForEvent(int eventId)
        {
            for(int i = _failedUploads.Count-1; i >= 0; i--)
            {
                if(_failedUploads[i].EventId == eventId)
                    _failedUploads.RemoveAt(i);
            }
        }

        /// <summary>
        /// Runs once. It queries the ids first, then waits eight minutes before pushing them, and a
        /// cancellation during that wait drops them. A failure in the query or the push is logged
        /// and is not retried.
        /// </summary>
        private async Task FindUnprocessedEvents(CancellationToken token)
        {
            try
            {
                // The one-year cutoff uses local time, the same clock that Event.Date is compared
                // against in the query.
                var earliestEventDate = DateTime.Now.AddYears(-1);
                int[] eventIdsToProcess;

                using(var rc = _serviceLocator.CreateResolutionContext())
                using(var nhSession = rc.Resolve<IReadOnlySession>())
                {
                    // Selects events dated within the last year that have never synced or are
                    // still flagged as queued, ordered from oldest to newest.
                    eventIdsToProcess = 
                        nhSession.Query<Event>()
                            .Where(e => e.Date >= earliestEventDate && (e.LastSync == null || e.QueuedForSync))
                            .OrderBy(e => e.Date)
                            .Select(e => e.Id)
                            .ToArray();
                }

                try
                {
                    await Task.Delay(8.Minutes(), token);
                    // PushRange puts the last array element on top, so the most recently dated
                    // event is popped first.
                    _backgroundProcessingStack.PushRange(eventIdsToProcess);
                }
                catch(TaskCanceledException)
                {
                    // Ignore
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Failed to find umprocessed events to process", ex);
            }
        }

        /// <summary>
        /// Sets the database flag first, so the startup scan of a later run still finds the event.
        /// The id is pushed even if setting the flag fails, so the upload in this process still
        /// happens.
        /// </summary>
        private void QueueUpdate(int eventId)
        {
            try
            {
                SetEventAsQueued(eventId);
            }
            catch(Exception ex)
            {
                _logger.Error($"Failed to set event {eventId} as queued", ex);
            }

            _eventStack.Push(eventId);
        }

        /// <summary>
        /// Clears any pending retry for the event first, so a fresh upload replaces a scheduled
        /// retry. A missing event returns quietly, with no sync record and no retry. Sync stats are
        /// written even when the hash matched and nothing was posted, which clears QueuedForSync.
        /// </summary>
        private async Task UploadStatistics(int eventId, int attempt)
        {
            RemoveFailedItemsForEvent(eventId);

            try
            {
                using(var rc = _serviceLocator.CreateResolutionContext())
                {
                    int syncHash;

                    using(var nhSession = rc.Resolve<IReadOnlySession>())
                    {
                        var evt = nhSession.Query<Event>().FirstOrDefault(e => e.Id == eventId);

                        if(evt == null)
                            return;

                        var eventStatsModel = CreateEventStatsModel(evt);
                        syncHash = BuildEventStatsHash(eventStatsModel);

                        // When the model hashes the same as the stored LastSyncHash, the post is
                        // skipped.
                        if (syncHash != evt.LastSyncHash)
                        {
                            await UploadStats(eventStatsModel);
                        }
                    }

                    // Runs after the read-only session is disposed, using a writable ISession from
                    // the same resolution context. An exception here also goes down the retry
                    // path.
                    UpdateSyncStats(rc, eventId, syncHash);
                }
            }
            catch(Exception ex)
            {
                _logger.Error($"Failed to upload statistics for event {eventId}", ex);
                TrySetEventAsQueued(eventId);
                // Backoff in minutes is 2^attempt, capped at 60. For example, attempt 1 waits 2
                // min, attempt 3 waits 8 min, and attempt 6 or later waits 60 min. A failure
                // inside SetEventAsQueued above is logged and the retry is still added.
                _failedUploads.Add(new FailedRequest(eventId, attempt, DateTime.UtcNow.AddMinutes(Math.Min(Math.Pow(2, attempt), 60))));
            }
        }

        /// <summary>
        /// Requires TimingUuid to be set, which SetEventAsQueued guarantees by coalescing in a new
        /// GUID. If it is still null, .Value throws, and UploadStatistics logs the failure and
        /// schedules a retry.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        private TimingStatsEvent CreateEventStatsModel(Event evt)
        {
            // A session counts as run unless its status is NotStarted or Unknown.
            var sessions = evt.Sessions.Where(s => s.Status != RaceStatus.NotStarted && s.Status != RaceStatus.Unknown).ToList();

            // Collects distinct ids of confirmed starters across the sessions that ran. Null
            // results and ids of zero or less are dropped, and a competitor who starts three
            // sessions counts once.
            var seenCompetitors = new HashSet<int>(sessions
                                    .SelectMany(s => s.ConfirmedResults
                                                         .Where(r => r != null && r.Starter && r.EventCompetitorId > 0)
                                                         .Select(r => r.EventCompetitorId)));

            // Counts and start times use only the sessions that ran, while Sessions lists every
            // session. TotalCompetitors counts only racing competitors, while Competitors lists
            // all of them. When no session that ran has a start time, the first and last start
            // times stay null.
            var eventStatsModel = new TimingStatsEvent
                                  {
                                      TimingEventId = evt.Id,
                                      TimingEventUuid = evt.TimingUuid.Value,
                                      Source = evt.BookingEventSource,
                                      ExternalEventId = evt.BookingEventId,
                                      Name = evt.Name,
                                      Promoter = evt.Promoter.Name,
                                      ScheduledDate = AsUtcDateTime(evt.Date),
                                      FirstSessionStartTime = AsUtcDateTime(sessions.Where(s => s.RaceStartTime.HasValue).OrderBy(s => s.RaceStartTime.Value).Select(s => s.RaceStartTime).FirstOrDefault()),
                                      LastSessionStartTime = AsUtcDateTime(sessions.Where(s => s.RaceStartTime.HasValue).OrderByDescending(s => s.RaceStartTime.Value).Select(s => s.RaceStartTime).FirstOrDefault()),
                                      NumberOfSessionsRun = sessions.Count,
                                      TotalCompetitors = evt.EventCompetitors.Count(c => c.IsRacing),
                                      StartedCompetitors = seenCompetitors.Count,
                                      Deleted = evt.IsDeleted,
                                      Competitors = evt.EventCompetitors.Select(c =>
                                                                                    new TimingStatsCompetitor
                                                                                    {
                                                                                        TimingCompetitorId = c.Id,
                                                                                        ExternalId = c.Competitor.ExternalId ?? "",
                                                                                        GlobalId = "",
                                                                                        ClassCode = c.Competitor.RaceClass.Code,
                                                                                        Name = c.Competitor.Name,
                                                                                        Number = c.Competitor.Number ?? "",
                                                                                        Racing = c.IsRacing,
                                                                                        Seen = seenCompetitors.Contains(c.Id),
                                                                                    }).ToArray(),
                                      Sessions = evt.Sessions.Select(s =>
                                                                         new TimingStatsSession
                                                                         {
                                                                             TimingSessionId = s.Id,
                                                                             Name = s.Name,
                                                                             Deleted = false,
                                                                             ScheduledStartTime = AsUtcDateTime(s.ScheduledStartTime),
                                                                             StartTime = AsUtcDateTime(s.RaceStartTime),
                                                                             Duration = s.Duration?.EditValue ?? "",
                                                                             NumberOfCompetitors = s.ActiveRaceCompetitors.Count,
                                                                             NumberOfSeenCompetitors = s.ConfirmedResults.Count(r => r != null && r.Starter),
                                                                         }).ToArray()
                                  };
            return eventStatsModel;
        }

        /// <summary>
        /// Overload for nullable values: null stays null. ToUniversalTime treats a value of
        /// Unspecified kind as local time.
        /// </summary>
        private static DateTime? AsUtcDateTime(DateTime? val)
        {
            return val?.ToUniversalTime();
        }

        private static DateTime AsUtcDateTime(DateTime val)
        {
            return val.ToUniversalTime();
        }

        [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
        private int BuildEventStatsHash(TimingStatsEvent eventStatsModel)
        {
            // A null first or last start time adds 0, so the missing time still advances the
            // multiply chain.
            return ((((((((eventStatsModel.ScheduledDate.GetHashCode() * 397
                        ^ (!eventStatsModel.FirstSessionStartTime.HasValue ? 0 : eventStatsModel.FirstSessionStartTime.Value.GetHashCode())) * 397
                       ^ (!eventStatsModel.LastSessionStartTime.HasValue ? 0 : eventStatsModel.LastSessionStartTime.Value.GetHashCode())) * 397
                        ^ eventStatsModel.Name.GetHashCode()) * 397
                        ^ eventStatsModel.Promoter.GetHashCode()) * 397
                        ^ eventStatsModel.NumberOfSessionsRun.GetHashCode()) * 397
                        ^ eventStatsModel.StartedCompetitors.GetHashCode()) * 397
                        ^ eventStatsModel.Deleted.GetHashCode()) * 397
                        ^ BuildEventSessionHash(eventStatsModel.Sessions)) * 397
                        ^ BuildEventCompetitorHash(eventStatsModel.Competitors);
        }

        [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
        private int BuildEventSessionHash(IEnumerable<TimingStatsSession> sessions)
        {
            var hash = 0;

            foreach(var s in sessions.OrderBy(s => s.TimingSessionId))
            {
                var sHash = s.Name.GetHashCode();
                sHash = sHash * 397 ^ s.Deleted.GetHashCode();
                sHash = sHash * 397 ^ (!s.ScheduledStartTime.HasValue ? 0 : s.ScheduledStartTime.Value.GetHashCode());
                sHash = sHash * 397 ^ (!s.StartTime.HasValue ? 0 : s.StartTime.Value.GetHashCode());
                sHash = sHash * 397 ^ s.Duration.GetHashCode();
                sHash = sHash * 397 ^ s.NumberOfCompetitors.GetHashCode();
                sHash = sHash * 397 ^ s.NumberOfSeenCompetitors.GetHashCode();
                hash = hash * 397 ^ sHash;
            }

            return hash;
        }

        [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
        private int BuildEventCompetitorHash(IEnumerable<TimingStatsCompetitor> competitors)
        {
            var hash = 0;

            foreach(var c in competitors.OrderBy(s => s.TimingCompetitorId))
            {
                var cHash = c.Name.GetHashCode();
                // A blank or whitespace-only number hashes to 0, the same as an empty one.
                cHash = cHash * 397 ^ (string.IsNullOrWhiteSpace(c.Number) ? 0 : c.Number.GetHashCode());
                cHash = cHash * 397 ^ c.Racing.GetHashCode();
                cHash = cHash * 397 ^ c.Seen.GetHashCode();
                cHash = cHash * 397 ^ c.ClassCode.GetHashCode();
                hash = hash * 397 ^ cHash;
            }

            return hash;
        }

        /// <summary>
        /// Validates the licence before building the request. A non-success status becomes an
        /// exception. Any exception clears the client and is rethrown to UploadStatistics, which
        /// schedules the retry.
        /// </summary>
        private async Task UploadStats(TimingStatsEvent eventStatsModel)
        {
            if(_httpClient == null)
                _httpClient = new HttpClient();

            try
            {
                _licence.Validate();
                var uri = TimingStatsUrl;
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
                requestMessage.Headers.Add("Accept", "application/json");
                requestMessage.Headers.Add("SoftwareType", "Timing");
                // The licence id is sent in a Token authorization header in the form token=<id>.
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", $"token={_licence.LicenceId}");

                // The body wraps the machine info under "licence" and the model under "event". The
                // @ prefix lets the C# keyword serve as the property name.
                var json = JsonConvert.SerializeObject(new
                                                       {
                                                           licence = _licence.GetMachineInfo(),
                                                           @event = eventStatsModel
                                                       });

                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(requestMessage);

                if(!response.IsSuccessStatusCode)
                    throw new Exception($"Error sending to server: {response.StatusCode}");
            }
            catch(Exception)
            {
                _httpClient = null;
                throw;
            }
        }

        /// <summary>
        /// Address the statistics are posted to: the ClientAdminStatsUrl app setting, else the
        /// public client service.
        /// </summary>
        private static string TimingStatsUrl =>
            System.Configuration.ConfigurationManager.AppSettings["ClientAdminStatsUrl"] ?? "https://clients.example/api/v1/timingStats";

        /// <summary>
        /// Runs an HQL bulk update in its own committed transaction. It stamps LastSync with UTC
        /// now, stores the hash and clears QueuedForSync.
        /// </summary>
        private void UpdateSyncStats(IResolutionContext rc, int eventId, int hash)
        {
            using(var session = rc.Resolve<ISession>())
            using(var trx = session.BeginTransactionEx())
            {
                const string query = 
                    "update Event e set LastSync = :now, LastSyncHash = :hash, QueuedForSync=0 where e.Id = :eventId";

                session.CreateQuery(query)
                        .SetInt32("eventId", eventId)
                        .SetDateTime("now", DateTime.UtcNow)
                        .SetInt32("hash", hash)
                        .ExecuteUpdate();
                trx.Commit();
            }
        }

        /// <summary>
        /// Logs and swallows failures, so the caller carries on with the upload or retry.
        /// </summary>
        private void TrySetEventAsQueued(int eventId)
        {
            try
            {
                SetEventAsQueued(eventId);
            }
            catch(Exception ex)
            {
                _logger.Error($"Failed to set event {eventId} as queued", ex);
            }
        }

        /// <summary>
        /// Sets QueuedForSync and assigns a new GUID only when TimingUuid is null, so an existing
        /// id survives repeated calls. Each call opens its own context and transaction, and
        /// failures propagate to the caller.
        /// </summary>
        private void SetEventAsQueued(int eventId)
        {
            using(var rc = _serviceLocator.CreateResolutionContext())
            using (var session = rc.Resolve<ISession>())
            using (var trx = session.BeginTransactionEx())
            {
                const string query = 
                    "update Event e set TimingUuid = coalesce(e.TimingUuid, :newId), QueuedForSync=1 where e.Id = :eventId";

                session.CreateQuery(query)
                        .SetInt32("eventId", eventId)
                        .SetString("newId", Guid.NewGuid().ToString("D"))
                        .ExecuteUpdate();
                trx.Commit();
            }
        }

        /// <summary>
        /// The JSON shape sent as "event". Newtonsoft turns each property name into a key.
        /// </summary>
        private class TimingStatsEvent
        {
            public int TimingEventId { get; set; }

            public Guid TimingEventUuid { get; set; }

            public EventSource Source { get; set; }

            public string ExternalEventId { get; set; }

            public string Name { get; set; }

            public string Promoter { get; set; }

            public DateTime ScheduledDate { get; set; }

            public DateTime? FirstSessionStartTime { get; set; }

            public DateTime? LastSessionStartTime { get; set; }

            public int NumberOfSessionsRun { get; set; }

            public int TotalCompetitors { get; set; }

            public int StartedCompetitors { get; set; }

            public bool Deleted { get; set; }

            public TimingStatsCompetitor[] Competitors { get; set; }

            public TimingStatsSession[] Sessions { get; set; }
        }

        /// <summary>
        /// One entry per event session, including sessions that have not run. Deleted is always
        /// false in the built model.
        /// </summary>
        private class TimingStatsSession
        {
            public int TimingSessionId { get; set; }

            public string Name { get; set; }

            public bool Deleted { get; set; }

            public DateTime? ScheduledStartTime { get; set; }

            public DateTime? StartTime { get; set; }

            public string Duration { get; set; }

            public int NumberOfCompetitors { get; set; }

            public int NumberOfSeenCompetitors { get; set; }
        }

        /// <summary>
        /// One entry per event competitor. Seen is true when the competitor confirmed a start in
        /// any session that ran.
        /// </summary>
        private class TimingStatsCompetitor
        {
            public int TimingCompetitorId { get; set; }

            public string ExternalId { get; set; }

            public string GlobalId { get; set; }

            public string ClassCode { get; set; }

            public string Name { get; set; }

            public string Number { get; set; }

            public bool Racing { get; set; }

            public bool Seen { get; set; }
        }

        /// <summary>
        /// Immutable retry record. RetryCount is the attempt that failed, and NextRetryTime is in
        /// UTC.
        /// </summary>
        private struct FailedRequest
        {
            public int EventId { get; }

            public FailedRequest(int eventId, int retryCount, DateTime nextRetryTime)
            {
                EventId = eventId;
                RetryCount = retryCount;
                NextRetryTime = nextRetryTime;
            }

            public int RetryCount { get; }

            public DateTime NextRetryTime { get; }
        }
    }
}
