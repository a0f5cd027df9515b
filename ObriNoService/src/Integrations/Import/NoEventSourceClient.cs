/*
 * Answers every IEventSourceClient call without network or file access. Searches and change
 * queries finish at once with empty results, the change streams complete on subscription, and both
 * ways of loading an event throw. Callers can list and poll this source like any other, but none
 * of its methods ever yields an event to load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// The client of promoters without a booking system (EventSource.None): it has no events to
    /// find or load, and the results of a completed event are sent nowhere.
    /// </summary>
    public class NoEventSourceClient : IEventSourceClient
    {
        public EventSource EventSource => EventSource.None;

        public Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds) =>
            Task.FromResult(Enumerable.Empty<ImportEvent>());

        /// <summary>
        /// The method is not async, so the NotSupportedException is thrown by the call itself
        /// rather than held in a returned task.
        /// </summary>
        public Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds) =>
            throw new NotSupportedException();

        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData) => throw new NotSupportedException();

        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token) => Task.FromResult(Enumerable.Empty<ImportResource>());

        public Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete) =>
            Task.CompletedTask;

        /// <summary>
        /// Observable.Empty completes each subscriber at once with no items, so a change
        /// subscription ends immediately.
        /// </summary>
        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token) => Observable.Empty<(string, string[])>();

        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token) => Observable.Empty<string>();

        public Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(string baseUri, string key, string token, string externalEventId, DateTime eventDate,
            DateTimeOffset? lastChange, IEnumerable<string> resourceIds) => Task.FromResult(Enumerable.Empty<ImportEventCompetitor>());
    }
}
