/*
 * Builds the list of events a promoter can import. It resolves the promoter, asks the import
 * client for external events in a date range and waits up to 60 seconds, then matches each
 * external event against stored events by booking id to report whether it was created, how often,
 * and what state it is in. Stored events with no matching external id in the range can be added. A
 * failed or timed-out fetch becomes a warning on the response, not an error. The NHibernate
 * session is owned by the instance and disposed in Dispose.
 */
using Privenex.Licencing;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Extensions;
using ObriNoService.Integrations.Import;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Import
{
    /// <summary>
    /// Command that takes FindImportEventsArgs and returns its Response through Success, carrying
    /// the event list and at most one warning.
    /// </summary>
    public class FindEventsImpl : CommandImplBase<FindImportEventsArgs, FindImportEventsArgs.Response>
    {
        private readonly IImportClient _importClient;
        private readonly ITimingEngine _timingEngine;
        private readonly ILogger _logger;
        /// <summary>
        /// Used for the promoter lookup and both event queries, and disposed in Dispose, so this
        /// instance owns it.
        /// </summary>
        private readonly NHibernate.ISession _nhSession;

        public FindEventsImpl(NHibernate.ISession nhSession, IImportClient importClient, ITimingEngine timingEngine, ILogger logger)
        {
            _nhSession = nhSession;
            _importClient = importClient;
            _timingEngine = timingEngine;
            _logger = logger;
        }

        public override FindImportEventsArgs.Response Execute(FindImportEventsArgs args)
        {
            Promoter promoter;
            // The promoter is read in its own transaction, which is committed before the fetch
            // starts, so it is not held open during the wait of up to 60 seconds.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // A positive PromoterId selects that promoter, and zero or negative falls back to
                // the default one. SingleOrDefault throws if more than one promoter is flagged as
                // default.
                if (args.PromoterId > 0)
                {
                    promoter = _nhSession.Get<Promoter>(args.PromoterId);
                    if (promoter == null)
                    {
                        throw new Exception($"Promoter {args.PromoterId} not found");
                    }
                }
                else
                {
                    promoter = _nhSession.Query<Promoter>().SingleOrDefault(p => p.IsDefaultPromoter);
                    if (promoter == null)
                    {
                        throw new Exception("No default promoter found.  Please check configuration");
                    }
                }

                tx.Commit();
            }
            var events = Enumerable.Empty<ImportEvent>();
            string warningMsg = null;

            // A missing event source only adds a warning and the fetch below still runs.
            // warningMsg holds a single message, so a later failure warning replaces this one.
            if (promoter.EventSource == EventSource.None)
            {
                warningMsg = $"Import settings have not been configured on promoter {promoter.Name}";
                _logger.Warn($"EventSource not set on promoter {promoter.Id}");
            }

            Task<IEnumerable<ImportEvent>> aggTask = _importClient.FindEvents(promoter, args.FromDate, args.ToDate);

            //
            // Any task over 60 seconds is assumed to have timed out so that we don't hang
            // if the import source doesn't respond
            //
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(60));

            // The wait does not cancel the fetch. If the timeout wins, the warning is set here,
            // and Result below is not read, so the event list stays empty.
            Task.WaitAny(aggTask, timeoutTask);
            // IsCompleted is also true for a faulted or cancelled task, so such a task does not
            // get the timeout warning and fails when Result is read below.
            if (!aggTask.IsCompleted)
            {
                warningMsg = $"Timed out syncing events from {promoter.EventSource.Description()}.";
                _logger.Warn($"Timed out syncing events from {promoter.EventSource.Description()}.");
            }

            try
            {
                try
                {
                    // Reading Result on a faulted task throws an AggregateException. The catch
                    // turns it into a warning, and events stays empty.
                    if (aggTask.IsCompleted)
                    {
                        events = aggTask.Result;
                    }
                }
                catch (Exception e)
                {
                    UnwrapException(e);
                    // The timeout and this catch cannot both happen, because Result is only read
                    // once the task has completed.
                    warningMsg = $"Unable to sync events from {promoter.EventSource.Description()}. {e.Message}";
                    _logger.Warn($"Failed to load events from {promoter.EventSource.Description()}. {e.Message}");
                }

                // ToList materializes the sorted events so the projections below enumerate one
                // fixed list in date-then-time order.
                events = events.OrderBy(e => e.Date).ThenBy(e => e.Time).ToList();

                var eventIds = events.Select(x => x.ExternalId).ToList();

                // This is 0 when the timing engine has no race or event loaded. 0 never counts as
                // Active, because MapEventStatus requires eventId > 0 for that.
                var currentEventId = _timingEngine.Race?.Event?.Id ?? 0;

                // The query fetches only non-deleted stored events linked to a fetched external
                // id. StartTime is the earliest actual race start, and it is null when no session
                // has started. RemainingSessions counts the sessions not yet started.
                var importedEvents = _nhSession.Query<RaceManagement.Core.Model.Event>()
                        .Where(e => e.IsDeleted == false && eventIds.Contains(e.BookingEventId))
                        .Select(e => new
                        {
                            BookingEventId = e.BookingEventId,
                            Id = e.Id,
                            CreatedDateTime = e.CreatedDateTime,
                            LastImportDateTime = e.LastImportDateTime,
                            UseTransponderMap = e.UseTransponderMap,
                            RetainKartAcrossSessions = e.RetainKartAcrossSessions,
                            CompetitorCount = e.EventCompetitors.Count(),
                            StartTime = e.Sessions.Min(s => s.RaceStartTime),
                            RemainingSessions = e.Sessions.Count(s => s.RaceStartTime == null),
                            EventType = e.EventType,
                            PublishResultsToWeb = e.PublishResultsToWeb,
                            ResultsEventCode = e.ResultsEventCode,
                            ShowInWebsiteEventList = e.ShowInWebsiteEventList,
                            IsOwnerDriver = e.Championships.Any(c => c.RaceClass.IsOwnerDriver == true)
                        })
                        .ToList();

                // Several stored events can share one booking id, so all copies are kept. They are
                // ordered started-first by earliest start, with unstarted copies (null read as
                // MaxValue) last, then by creation time and id. Example: a copy started at 10:00
                // comes before a copy that has not started.
                var importedEventsMap = importedEvents.GroupBy(x => x.BookingEventId).ToDictionary(x => x.Key, e => e.OrderBy(x => x.StartTime ?? DateTime.MaxValue).ThenBy(x => x.CreatedDateTime).ThenBy(x => x.Id));

                // SelectMany emits one entry per stored copy of an external event, or one entry
                // with eventId 0 when none exists, so one external event can produce several
                // results.
                var ret = events.SelectMany(e =>
                {
                    int eventId = 0;
                    DateTime eventCreationTime = DateTime.MinValue;
                    int importedCompetitorCount = 0;
                    DateTime? lastImport = null;
                    DateTime? actualStartTime = null;
                    int remainingSessions = 0;
                    EventStatus status = EventStatus.None;
                    bool useTxMap = false;
                    bool retainKartAcrossSessions = false;
                    bool isOwnerDriver;
                    EventType? createdEventType = null;
                    // The outer locals are overwritten for each copy and read straight away in the
                    // same lambda call, so each entry reflects only its own copy.
                    if (importedEventsMap.TryGetValue(e.ExternalId, out var importedList))
                    {
                        return importedList.Select(evt =>
                        {
                            eventId = evt.Id;
                            eventCreationTime = evt.CreatedDateTime;
                            importedCompetitorCount = evt.CompetitorCount;
                            lastImport = evt.LastImportDateTime;
                            actualStartTime = evt.StartTime;
                            remainingSessions = evt.RemainingSessions;
                            useTxMap = evt.UseTransponderMap;
                            retainKartAcrossSessions = evt.RetainKartAcrossSessions;
                            createdEventType = evt.EventType;
                            isOwnerDriver = evt.IsOwnerDriver;

                            // wasImported is true for every stored copy, so an unstarted copy that
                            // is not the current event reports Imported rather than Created.
                            status = MapEventStatus(currentEventId, eventId, actualStartTime, remainingSessions, true);
                            return e.ToImportEventInfo(importedEventsMap.ContainsKey(e.ExternalId), eventId, eventCreationTime, importedCompetitorCount, lastImport, actualStartTime, status, useTxMap, retainKartAcrossSessions, e.EventType, createdEventType, evt.PublishResultsToWeb, evt.ResultsEventCode, evt.ShowInWebsiteEventList, isOwnerDriver);
                        });
                    }

                    // eventId is still 0 here, so the status is New. The publishing flags default
                    // to false and the results code to an empty string.
                    status = MapEventStatus(currentEventId, eventId, actualStartTime, remainingSessions, true);
                    return new[] { e.ToImportEventInfo(importedEventsMap.ContainsKey(e.ExternalId), eventId, eventCreationTime, importedCompetitorCount, lastImport, actualStartTime, status, useTxMap, retainKartAcrossSessions, e.EventType, createdEventType, false, "", false, false) };
                }).ToArray();

                // The query lists stored events with no booking id, or with one not among the
                // fetched ids, whose Date and EndDate fall within the range. If the fetch failed
                // or timed out, eventIds is empty, so every non-deleted stored event in the range
                // appears here.
                if (args.IncludeNonImportedEvents)
                {
                    // For these entries the Key is "__Manual__" plus the id. DateTime is the event
                    // date plus the time of day of the earliest scheduled session, or midnight if
                    // there are no sessions. Only racing competitors are counted, while the linked
                    // query counts all of them.
                    var nonImportedEvents = _nhSession.Query<RaceManagement.Core.Model.Event>()
                        .Where(e => (e.BookingEventId == null || !eventIds.Contains(e.BookingEventId)) && e.IsDeleted == false && e.Date >= args.FromDate && e.EndDate <= args.ToDate)
                        .Select(e => new
                        {
                            DateTime = e.Date,
                            StartTime = e.Sessions.Min(s => s.ScheduledStartTime),
                            Name = e.Name,
                            Circuit = e.Track.Name,
                            EventType = e.EventType,
                            HasBeenImported = false,
                            EventId = e.Id,
                            EventCreationDateTime = e.CreatedDateTime,
                            CompetitorCount = e.EventCompetitors.Count(c => c.IsRacing),
                            LastImportDateTime = (DateTime?)null,
                            ActualStartTime = e.Sessions.Min(s => s.RaceStartTime),
                            RemainingSessions = e.Sessions.Count(s => s.RaceStartTime == null),
                            UseTxMap = e.UseTransponderMap,
                            RetainKartAcrossSessions = e.RetainKartAcrossSessions,
                            PublishResultsToWeb = e.PublishResultsToWeb,
                            ResultsEventCode = e.ResultsEventCode,
                            ShowInWebsiteEventList = e.ShowInWebsiteEventList,
                            IsOwnerDriver = e.Championships.Any(c => c.RaceClass.IsOwnerDriver == true)
                        }).ToList()
                        .Select(e => new ImportEventInfo()
                        {
                            ExternalId = null,
                            ExternalRef = null,
                            Key = $"__Manual__{e.EventId}",
                            DateTime = e.DateTime.Date.Add(e.StartTime?.TimeOfDay ?? TimeSpan.Zero),
                            Name = e.Name,
                            Circuit = e.Circuit,
                            ImportEventType = e.EventType,
                            CreatedEventType = e.EventType,
                            HasBeenImported = e.HasBeenImported,
                            EventId = e.EventId,
                            EventCreationDateTime = e.EventCreationDateTime,
                            CompetitorCount = e.CompetitorCount,
                            LastImportDateTime = e.LastImportDateTime,
                            ActualStartTime = e.ActualStartTime,
                            UseTxMap = e.UseTxMap,
                            RetainKartAcrossSessions = e.RetainKartAcrossSessions,
                            PublishResults = e.PublishResultsToWeb,
                            ResultsEventCode = e.ResultsEventCode,
                            ShowInWebsiteEventList = e.ShowInWebsiteEventList,
                            IsOwnerDriver = e.IsOwnerDriver,
                            Status = MapEventStatus(currentEventId, e.EventId, e.ActualStartTime, e.RemainingSessions, false)
                        });

                    // The combined array is re-sorted by DateTime alone, so manual entries
                    // interleave with external ones.
                    ret = ret.Concat(nonImportedEvents).OrderBy(e => e.DateTime).ToArray();
                }

                // Warning is null when neither the configuration check, the timeout nor the fetch
                // produced a message.
                return Success(new FindImportEventsArgs.Response()
                {
                    Events = ret,
                    Warning = warningMsg
                });
            }
            catch (AggregateException e)
            {
                // Only DNS or proxy name-resolution failures are replaced with a connection
                // message that keeps the original as the inner exception. Any other
                // AggregateException is rethrown unchanged.
                if (e.InnerException is WebException)
                {
                    var webEx = (WebException)e.InnerException;
                    if (webEx.Status == WebExceptionStatus.NameResolutionFailure || webEx.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    {
                        throw new Exception("Unable to connect to to internet - please check your internet connection and re-try", e);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Follows the first inner exception of an AggregateException, and the inner exception of
        /// an HttpRequestException, recursively until it reaches any other type. Example:
        /// AggregateException → HttpRequestException → WebException returns the WebException. An
        /// AggregateException with no inner exceptions is returned as is.
        /// </summary>
        private Exception UnwrapException(Exception e)
        {
            if (e is AggregateException && ((AggregateException)e).InnerExceptions.Count > 0)
            {
                return UnwrapException(((AggregateException)e).InnerExceptions[0]);
            }
            if (e is HttpRequestException && ((HttpRequestException)e).InnerException != null)
            {
                return UnwrapException(((HttpRequestException)e).InnerException);
            }
            if (e is WebException)
            {
                return (WebException)e;
            }

            return e;
        }

        /// <summary>
        /// The checks run in priority order: the first match wins. Example: eventId 5 with
        /// currentEventId 5 is Active even if all sessions ended. eventId 7, started, 0 remaining
        /// is Ended; started with 2 remaining is Live; not started is Imported or Created by
        /// wasImported. A negative id that has not started gives None.
        /// </summary>
        private static EventStatus MapEventStatus(int currentEventId, int eventId, DateTime? actualStartTime, int remainingSessions, bool wasImported)
        {
            if (eventId == 0)
            {
                return EventStatus.New;
            }
            if (eventId > 0 && eventId == currentEventId)
            {
                return EventStatus.Active;
            }
            if (actualStartTime.HasValue && remainingSessions == 0)
            {
                return EventStatus.Ended;
            }
            if (actualStartTime.HasValue)
            {
                return EventStatus.Live;
            }
            if (eventId > 0)
            {
                return wasImported ? EventStatus.Imported : EventStatus.Created;
            }
            return EventStatus.None;
        }

        /// <summary>
        /// Closes the owned NHibernate session before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
