/*
 * Mirrors the booking source client calls, but each takes a Promoter in place of the address, key,
 * token and resource ids, so callers need only the promoter and the event. Loaded events can be
 * fetched again by their import id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RaceManagement.Core.Model;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// Imports from the booking source set on a promoter, and keeps loaded events for later use.
    /// </summary>
    public interface IImportClient
    {
        Task<IEnumerable<ImportEvent>> FindEvents(Promoter promoter, DateTime from, DateTime to);

        Task<ImportEventDetails> LoadEvent(Promoter promoter, string externalEventId, DateTime eventDate);

        Task<ImportEventDetails> LoadEventFromFile(Promoter promoter, byte[] compressedFileData);

        Task UpdateEventResults(Promoter promoter, string extenalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete);

        /// <summary>
        /// Returns an event kept by an earlier load, looked up by the ImportId Guid set on the
        /// ImportEventDetails that load returned.
        /// </summary>
        ImportEventDetails GetCachedImport(Guid importId);

        Task<IEnumerable<ImportResource>> FindResources(Promoter promoter);

        IObservable<string> RegisterForEventChanges(Promoter promoter);

        IObservable<string> RegisterForEventCompetitorChanges(Promoter promoter);

        Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(Promoter promoter, string bookingEventId, DateTime eventDate, DateTimeOffset? lastChange);
    }
}
