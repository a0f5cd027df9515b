/*
 * Routes each import operation for a promoter to the one registered event-source client whose
 * EventSource matches the promoter's, passing along the promoter's import URL, key, token and
 * resources. Events loaded from a source or from a file get a new GUID import id, are tagged with
 * the promoter and are put into a process-wide cache. GetCachedImport can later return them by
 * that id. Change-notification observables are built once per promoter id and handed back on later
 * calls, and the event-change stream is filtered to the promoter's resources.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Integrations.Import
{
    public class ImportClient : IImportClient
    {
        /// <summary>
        /// These are the candidate sources; CreateEventSource picks among them by their EventSource
        /// property on every call.
        /// </summary>
        private readonly IEnumerable<IEventSourceClient> _clients;
        private readonly ILogger _logger;

        /// <summary>
        /// Static, so every ImportClient instance shares it; entries are never removed, and it is
        /// accessed under a lock on itself.
        /// </summary>
        private static readonly Dictionary<Guid, ImportEventDetails> Cache = new Dictionary<Guid, ImportEventDetails>();
        /// <summary>
        /// Keyed by promoter id, each entry holds the observable built on the first registration
        /// for that promoter, and the dictionary serves as its own lock.
        /// </summary>
        private readonly Dictionary<int, IObservable<string>> _eventChangedListeners = new Dictionary<int, IObservable<string>>();
        private readonly Dictionary<int, IObservable<string>> _eventCompetitorChangedListeners = new Dictionary<int, IObservable<string>>();

        public ImportClient(IEnumerable<IEventSourceClient> clients, ILogger logger)
        {
            _clients = clients;
            _logger = logger;
        }

        /// <summary>
        /// Requires exactly one match: none throws "Unknown EventSource", and two or more throw
        /// with the full type names of the clashing clients, so a duplicate registration fails at
        /// call time instead of one being picked.
        /// </summary>
        private IEventSourceClient CreateEventSource(EventSource eventSource)
        {
            var clients = _clients.Where(c => c.EventSource == eventSource).ToList();
            if (clients.Count == 0)
                throw new Exception("Unknown EventSource " + eventSource);
            if (clients.Count > 1)
                throw new Exception($"Multiple EventSources for {eventSource}. [{string.Join(",", clients.Select(i => i.GetType().FullName))}]");

            return clients.First();
        }


        public Task<IEnumerable<ImportEvent>> FindEvents(Promoter promoter, DateTime from, DateTime to)
        {
            var source = CreateEventSource(promoter.EventSource);
            // A null ImportResources is passed as an empty sequence, so the source never receives
            // null for resources.
            return source.FindEvents(promoter.ImportUrl, promoter.ImportKey, promoter.ImportToken, from, to, promoter.ImportResources ?? Enumerable.Empty<string>());
        }

        public async Task<ImportEventDetails> LoadEvent(Promoter promoter, string externalEventId, DateTime eventDate)
        {
            var source = CreateEventSource(promoter.EventSource);
            var ev = await source.LoadEvent(promoter.ImportUrl, promoter.ImportKey, promoter.ImportToken, externalEventId, eventDate,
                promoter.ImportResources ?? Enumerable.Empty<string>());

            // The id is assigned after loading, replacing whatever the source set; callers pass
            // the returned ImportId to GetCachedImport.
            ev.ImportId = Guid.NewGuid();
            ev.Promoter = promoter;
            lock (Cache) Cache[ev.ImportId] = ev;
            return ev;
        }

        public async Task<ImportEventDetails> LoadEventFromFile(Promoter promoter, byte[] compressedFileData)
        {
            var source = CreateEventSource(promoter.EventSource);
            var ev = await source.LoadEventFromFile(compressedFileData);

            ev.ImportId = Guid.NewGuid();
            ev.Promoter = promoter;
            lock (Cache) Cache[ev.ImportId] = ev;
            return ev;
        }

        public async Task UpdateEventResults(Promoter promoter, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete)
        {
            _logger.Info($"Updating results for external event {externalEventId} resultsUrl: {eventResultsUrl}, eventComplete: {eventComplete}");
            var source = CreateEventSource(promoter.EventSource);
            await source.UpdateEventResults(promoter.ImportUrl, promoter.ImportToken, externalEventId, eventResultsUrl, sessionResults, eventComplete);
        }

        public ImportEventDetails GetCachedImport(Guid importId)
        {
            // Returns null for an unknown id instead of throwing.
            lock (Cache) return Cache.TryGetValue(importId, out var ev) ? ev : null;
        }

        public Task<IEnumerable<ImportResource>> FindResources(Promoter promoter)
        {
            return CreateEventSource(promoter.EventSource).FindResources(promoter.ImportUrl, promoter.ImportToken);
        }

        public IObservable<string> RegisterForEventChanges(Promoter promoter)
        {
            lock (_eventChangedListeners)
            {
                // The lookup and the insert happen under one lock, so concurrent callers for the
                // same promoter id get the same observable.
                if (!_eventChangedListeners.TryGetValue(promoter.Id, out var observable))
                {
                    // Item1 is the emitted string and Item2 a sequence of resource names. A
                    // notification passes only if one of those names equals one of the promoter's
                    // ImportResources: resources ["a"] and notification ("ev1", ["b","a"]) emits
                    // "ev1", while a null ImportResources lets nothing through. The promoter
                    // captured here is the one from the first call for this id.
                    observable = CreateEventSource(promoter.EventSource).RegisterForEventChanges(promoter.ImportUrl, promoter.ImportToken)
                        .Where(x => x.Item2.Any(r => (promoter.ImportResources ?? Enumerable.Empty<string>()).Any(ir => ir == r))).Select(x => x.Item1);
                    _eventChangedListeners[promoter.Id] = observable;
                }

                return observable;
            }
        }

        public IObservable<string> RegisterForEventCompetitorChanges(Promoter promoter)
        {
            lock (_eventCompetitorChangedListeners)
            {
                if (!_eventCompetitorChangedListeners.TryGetValue(promoter.Id, out var observable))
                {
                    // Unlike event changes, this stream is returned without any resource
                    // filtering.
                    observable = CreateEventSource(promoter.EventSource)
                        .RegisterForEventCompetitorChanges(promoter.ImportUrl, promoter.ImportToken);
                    _eventCompetitorChangedListeners[promoter.Id] = observable;
                }

                return observable;
            }
        }

        public Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(Promoter promoter, string bookingEventId, DateTime eventDate, DateTimeOffset? lastChange)
        {
            var source = CreateEventSource(promoter.EventSource);
            // lastChange may be null; it is forwarded unchanged, and the source decides how to
            // treat it.
            return source.FindChangedCompetitors(promoter.ImportUrl, promoter.ImportKey, promoter.ImportToken, bookingEventId, eventDate, lastChange, promoter.ImportResources ?? Enumerable.Empty<string>());
        }
    }
}
