using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.Core.Enums;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One booking system that events and competitors are imported from and results are sent
    /// back to. ImportClient picks the one whose EventSource matches the promoter's.
    /// </summary>
    public interface IEventSourceClient
    {
        EventSource EventSource { get; }

        Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds);

        Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds);

        Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData);

        Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token);

        Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete);

        /// <summary>
        /// Ids of changed events, each with the ids of the resources it books.
        /// </summary>
        IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token);

        /// <summary>
        /// Ids of events whose competitors changed.
        /// </summary>
        IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token);

        Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(string baseUri, string key, string token, string externalEventId, DateTime eventDate,
            DateTimeOffset? lastChange, IEnumerable<string> resourceIds);
    }
}
