/*
 * Declares the import calls. They find events for a promoter within a date range and load an event
 * by external id, from a compressed file or from a cached import id. Other calls handle import
 * defaults and resources, re-import competitors, and compare and apply competitor changes for an
 * existing event. Several calls set their own timeout on the attribute.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command.Import;
    using ObriNoService.Contracts.Dto.Import;
    using ObriNoService.Utils;

    public interface IImport
    {
        /// <summary>
        /// Timeout is 10 * 1000 = 10,000 ms, 10 seconds. Calls with no TimeoutMilliseconds keep
        /// whatever default the attribute has.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 10 * 1000)]
        Task<GetImportSettingsArgs.Response> GetImportSettings();

        /// <summary>
        /// Search and load calls allow 30 * 1000 = 30,000 ms, three times the settings read.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 30 * 1000)]
        Task<FindImportEventsArgs.Response> FindEvents(int promoterId, DateTime fromDate, DateTime toDate, bool includeNonImportedEvents);

        [WebSocketClientMethod(TimeoutMilliseconds = 30 * 1000)]
        Task<LoadEventArgs.Response> LoadEvent(int promoterId, string externalEventId, DateTime eventDate);

        /// <summary>
        /// The file content travels as a byte array that the caller has already compressed, with
        /// the file name alongside.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 30 * 1000)]
        Task<LoadEventFromFileArgs.Response> LoadEventFromFile(int promoterId, string fileName, byte[] compressedFileData);

        [WebSocketClientMethod]
        Task<GetImportDefaultsArgs.Response> GetImportDefaults();

        [WebSocketClientMethod]
        Task<SaveImportDefaultsArgs.Response> SaveImportDefaults(ImportDefaultInfo defaults);

        [WebSocketClientMethod]
        Task<FindResourcesArgs.Response> FindResources(int promoterId);

        [WebSocketClientMethod]
        Task<LoadCachedEventArgs.Response> LoadCachedEvent(int promoterId, Guid importId);

        [WebSocketClientMethod]
        Task<ReImportCompetitorsArgs.Response> ReImportCompetitors(int eventId);

        [WebSocketClientMethod]
        Task<FindImportChangesArgs.Response> FindImportChanges(int eventId);

        /// <summary>
        /// Sends two arrays in one call: the change entries and the full details of competitors
        /// that are new or changed.
        /// </summary>
        [WebSocketClientMethod]
        Task<ApplyCompetitorChangesArgs.Response> ApplyCompetitorChanges(int eventId,
                                                                         ImportCompetitorChange[] importCompetitorChanges,
                                                                         ImportEventCompetitorDetails[] newOrChangedCompetitors);

        [WebSocketClientMethod]
        Task<GetArriveAndDriveSettingsArgs.Response> GetArriveAndDriveSettings(int templateId);
    }
}
