/*
 * Groups the service client's import, decoder, maintenance, tools, analysis and TV operations into
 * nested classes of TimingServiceClient. Every operation method fills a new args object from its
 * parameters and hands it to the owning client's generic Query, together with the Command member
 * read from that args type. The returned task is typed to the args type's nested Response.
 * Notification properties call the client's RegisterObservable with a fixed name string and an
 * element type. The decoder, maintenance, tools, analysis and TV classes each keep one reference
 * to the owning client, set by an internal constructor, and reach all shared state through it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNoService.Contracts;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        public partial class ImportImpl : IImport
        {
            /// <summary>
            /// Sends an args object with no fields set, so the request carries only its command;
            /// the same empty-args shape recurs in every parameterless query below.
            /// </summary>
            public Task<Contracts.Command.Import.GetImportSettingsArgs.Response> GetImportSettings()
                => _tsc.Query<Contracts.Command.Import.GetImportSettingsArgs, Contracts.Command.Import.GetImportSettingsArgs.Response>(Contracts.Command.Import.GetImportSettingsArgs.Command, new Contracts.Command.Import.GetImportSettingsArgs());

            /// <summary>
            /// Same empty-args query as GetImportSettings, but for the defaults command;
            /// SaveImportDefaults below writes the matching settings back.
            /// </summary>
            public Task<Contracts.Command.Import.GetImportDefaultsArgs.Response> GetImportDefaults()
                => _tsc.Query<Contracts.Command.Import.GetImportDefaultsArgs, Contracts.Command.Import.GetImportDefaultsArgs.Response>(Contracts.Command.Import.GetImportDefaultsArgs.Command, new Contracts.Command.Import.GetImportDefaultsArgs());

            /// <summary>
            /// Copies all four parameters unchanged into the args; the date range is not ordered or
            /// checked here, so fromDate later than toDate reaches the service as given.
            /// </summary>
            public Task<Contracts.Command.Import.FindImportEventsArgs.Response> FindEvents(int promoterId, DateTime fromDate, DateTime toDate, bool includeNonImportedEvents)
                => _tsc.Query<Contracts.Command.Import.FindImportEventsArgs, Contracts.Command.Import.FindImportEventsArgs.Response>(Contracts.Command.Import.FindImportEventsArgs.Command, new Contracts.Command.Import.FindImportEventsArgs
                {
                    PromoterId = promoterId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    IncludeNonImportedEvents = includeNonImportedEvents
                });

            /// <summary>
            /// The promoter id, external event id and date are forwarded as-is; a null
            /// externalEventId is not rejected here and is sent as part of the args.
            /// </summary>
            public Task<Contracts.Command.Import.LoadEventArgs.Response> LoadEvent(int promoterId, string externalEventId, DateTime eventDate)
                => _tsc.Query<Contracts.Command.Import.LoadEventArgs, Contracts.Command.Import.LoadEventArgs.Response>(Contracts.Command.Import.LoadEventArgs.Command, new Contracts.Command.Import.LoadEventArgs
                {
                    PromoterId = promoterId,
                    ExternalEventId = externalEventId,
                    EventDate = eventDate
                });

            /// <summary>
            /// The byte array goes into CompressedFileData as the same reference with no
            /// compression or size check in this method, so the caller must supply data already in
            /// the form the service expects.
            /// </summary>
            public Task<Contracts.Command.Import.LoadEventFromFileArgs.Response> LoadEventFromFile(int promoterId, string fileName, byte[] compressedFileData)
                => _tsc.Query<Contracts.Command.Import.LoadEventFromFileArgs, Contracts.Command.Import.LoadEventFromFileArgs.Response>(Contracts.Command.Import.LoadEventFromFileArgs.Command, new Contracts.Command.Import.LoadEventFromFileArgs
                {
                    PromoterId = promoterId,
                    FileName = fileName,
                    CompressedFileData = compressedFileData
                });

            /// <summary>
            /// Identifies a previously loaded import by its Guid together with the promoter id; an
            /// empty Guid is forwarded without any check.
            /// </summary>
            public Task<Contracts.Command.Import.LoadCachedEventArgs.Response> LoadCachedEvent(int promoterId, Guid importId)
                => _tsc.Query<Contracts.Command.Import.LoadCachedEventArgs, Contracts.Command.Import.LoadCachedEventArgs.Response>(Contracts.Command.Import.LoadCachedEventArgs.Command, new Contracts.Command.Import.LoadCachedEventArgs
                {
                    PromoterId = promoterId,
                    ImportId = importId
                });

            /// <summary>
            /// Wraps the caller's ImportDefaultInfo object in the args' Defaults field;
            /// GetImportDefaults is the matching read.
            /// </summary>
            public Task<Contracts.Command.Import.SaveImportDefaultsArgs.Response> SaveImportDefaults(Contracts.Dto.Import.ImportDefaultInfo defaults)
                => _tsc.Query<Contracts.Command.Import.SaveImportDefaultsArgs, Contracts.Command.Import.SaveImportDefaultsArgs.Response>(Contracts.Command.Import.SaveImportDefaultsArgs.Command, new Contracts.Command.Import.SaveImportDefaultsArgs
                {
                    Defaults = defaults
                });

            /// <summary>
            /// Only the promoter id is sent; the response type alone defines what comes back.
            /// </summary>
            public Task<Contracts.Command.Import.FindResourcesArgs.Response> FindResources(int promoterId)
                => _tsc.Query<Contracts.Command.Import.FindResourcesArgs, Contracts.Command.Import.FindResourcesArgs.Response>(Contracts.Command.Import.FindResourcesArgs.Command, new Contracts.Command.Import.FindResourcesArgs
                {
                    PromoterId = promoterId
                });

            /// <summary>
            /// Keyed by event id rather than promoter id, unlike the lookups above.
            /// </summary>
            public Task<Contracts.Command.Import.ReImportCompetitorsArgs.Response> ReImportCompetitors(int eventId)
                => _tsc.Query<Contracts.Command.Import.ReImportCompetitorsArgs, Contracts.Command.Import.ReImportCompetitorsArgs.Response>(Contracts.Command.Import.ReImportCompetitorsArgs.Command, new Contracts.Command.Import.ReImportCompetitorsArgs
                {
                    EventId = eventId
                });

            /// <summary>
            /// Takes an event id like ReImportCompetitors; the response can feed the changes array
            /// of ApplyCompetitorChanges, which takes the same event id.
            /// </summary>
            public Task<Contracts.Command.Import.FindImportChangesArgs.Response> FindImportChanges(int eventId)
                => _tsc.Query<Contracts.Command.Import.FindImportChangesArgs, Contracts.Command.Import.FindImportChangesArgs.Response>(Contracts.Command.Import.FindImportChangesArgs.Command, new Contracts.Command.Import.FindImportChangesArgs
                {
                    EventId = eventId
                });

            /// <summary>
            /// The parameter importCompetitorChanges is stored under the field name Changes, while
            /// newOrChangedCompetitors keeps its name; both arrays go through unchanged, including
            /// null or empty ones.
            /// </summary>
            public Task<Contracts.Command.Import.ApplyCompetitorChangesArgs.Response> ApplyCompetitorChanges(int eventId, Contracts.Dto.Import.ImportCompetitorChange[] importCompetitorChanges, Contracts.Dto.Import.ImportEventCompetitorDetails[] newOrChangedCompetitors)
                => _tsc.Query<Contracts.Command.Import.ApplyCompetitorChangesArgs, Contracts.Command.Import.ApplyCompetitorChangesArgs.Response>(Contracts.Command.Import.ApplyCompetitorChangesArgs.Command, new Contracts.Command.Import.ApplyCompetitorChangesArgs
                {
                    EventId = eventId,
                    Changes = importCompetitorChanges,
                    NewOrChangedCompetitors = newOrChangedCompetitors
                });

            /// <summary>
            /// Looked up by template id; no other import call in this class takes a template id.
            /// </summary>
            public Task<Contracts.Command.Import.GetArriveAndDriveSettingsArgs.Response> GetArriveAndDriveSettings(int templateId)
                => _tsc.Query<Contracts.Command.Import.GetArriveAndDriveSettingsArgs, Contracts.Command.Import.GetArriveAndDriveSettingsArgs.Response>(Contracts.Command.Import.GetArriveAndDriveSettingsArgs.Command, new Contracts.Command.Import.GetArriveAndDriveSettingsArgs
                {
                    TemplateId = templateId
                });
        }

        /// <summary>
        /// Decoder calls, each a single Query through the owning client with no local state beyond
        /// that reference.
        /// </summary>
        public class DecoderImpl : IDecoder
        {
            /// <summary>
            /// Set once in the constructor and read-only afterwards, so each instance stays bound
            /// to one client.
            /// </summary>
            readonly TimingServiceClient _tsc;

            /// <summary>
            /// Internal, so instances can only be built inside this assembly, where the owning
            /// client passes itself in.
            /// </summary>
            internal DecoderImpl(TimingServiceClient tsc)
            {
                // The client reference is stored without a null check; a null here would only
                // surface as an exception on the first query.
                _tsc = tsc;
            }

            /// <summary>
            /// Empty-args read of the settings that SaveDecoderSettings writes.
            /// </summary>
            public Task<Contracts.Command.Decoder.GetDecoderSettingsArgs.Response> GetDecoderSettings()
                => _tsc.Query<Contracts.Command.Decoder.GetDecoderSettingsArgs, Contracts.Command.Decoder.GetDecoderSettingsArgs.Response>(Contracts.Command.Decoder.GetDecoderSettingsArgs.Command, new Contracts.Command.Decoder.GetDecoderSettingsArgs());

            /// <summary>
            /// Nine parameters are copied field by field; note that server is stored as
            /// ServerAddress, and password goes into the Password field as the given string, with
            /// no transformation in this method.
            /// </summary>
            public Task<Contracts.Command.Decoder.SaveDecoderSettingsArgs.Response> SaveDecoderSettings(ObriNo.Core.Enums.DecoderType decoderType, string server, string username, string password, Contracts.Dto.Decoder.TimeSyncModeInfo timeSyncMode, int photocellMatchThreshold, bool disableAck, Contracts.Dto.Decoder.ExternalPhotocellSettings externalPhotocellSettings, Contracts.Dto.Decoder.LoopSettingsInfo[] loops)
                => _tsc.Query<Contracts.Command.Decoder.SaveDecoderSettingsArgs, Contracts.Command.Decoder.SaveDecoderSettingsArgs.Response>(Contracts.Command.Decoder.SaveDecoderSettingsArgs.Command, new Contracts.Command.Decoder.SaveDecoderSettingsArgs
                {
                    DecoderType = decoderType,
                    ServerAddress = server,
                    Username = username,
                    Password = password,
                    TimeSyncMode = timeSyncMode,
                    PhotocellMatchThreshold = photocellMatchThreshold,
                    DisableAck = disableAck,
                    ExternalPhotocellSettings = externalPhotocellSettings,
                    Loops = loops
                });

            /// <summary>
            /// Parameterless command; SimulatePassing below takes a transponder number and a
            /// timestamp, and their units are not set in this class.
            /// </summary>
            public Task<Contracts.Command.Decoder.ConnectSimulatorArgs.Response> ConnectSimulator()
                => _tsc.Query<Contracts.Command.Decoder.ConnectSimulatorArgs, Contracts.Command.Decoder.ConnectSimulatorArgs.Response>(Contracts.Command.Decoder.ConnectSimulatorArgs.Command, new Contracts.Command.Decoder.ConnectSimulatorArgs());

            /// <summary>
            /// Transponder number and timestamp are forwarded exactly as given, with no range check
            /// on either value.
            /// </summary>
            public Task<Contracts.Command.Decoder.SimulatePassingArgs.Response> SimulatePassing(int transponderNumber, long timestamp)
                => _tsc.Query<Contracts.Command.Decoder.SimulatePassingArgs, Contracts.Command.Decoder.SimulatePassingArgs.Response>(Contracts.Command.Decoder.SimulatePassingArgs.Command, new Contracts.Command.Decoder.SimulatePassingArgs
                {
                    TransponderNumber = transponderNumber,
                    Timestamp = timestamp
                });

            /// <summary>
            /// Empty-args query; its result shape is defined only by the Response type.
            /// </summary>
            public Task<Contracts.Command.Decoder.FindLapSnapperDevicesArgs.Response> FindLapSnapperDevices()
                => _tsc.Query<Contracts.Command.Decoder.FindLapSnapperDevicesArgs, Contracts.Command.Decoder.FindLapSnapperDevicesArgs.Response>(Contracts.Command.Decoder.FindLapSnapperDevicesArgs.Command, new Contracts.Command.Decoder.FindLapSnapperDevicesArgs());
        }

        /// <summary>
        /// Maintenance calls plus three pairs of added/updated notification streams for mechanics,
        /// service items and kart components.
        /// </summary>
        public class MaintenanceImpl : IMaintenance
        {
            /// <summary>
            /// Set once in the constructor; every property and method in this class goes through
            /// it.
            /// </summary>
            readonly TimingServiceClient _tsc;

            /// <summary>
            /// Internal constructor, same pattern as the decoder class: the owning client supplies
            /// itself.
            /// </summary>
            internal MaintenanceImpl(TimingServiceClient tsc)
            {
                // Stored without validation; later calls assume it is non-null.
                _tsc = tsc;
            }
            /// <summary>
            /// A fresh RegisterObservable call happens on each read of this property; the string
            /// must match the name the service uses for this notification.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.MechanicAdded> MechanicAdded => _tsc.RegisterObservable<Contracts.Notification.Maintenance.MechanicAdded>("N_ADDMECH");
            /// <summary>
            /// Pairs with MechanicAdded; subscribers wanting both adds and updates must subscribe
            /// to each stream separately.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.MechanicUpdated> MechanicUpdated => _tsc.RegisterObservable<Contracts.Notification.Maintenance.MechanicUpdated>("N_UPDMECH");

            /// <summary>
            /// The name string is passed as written; changing even one character would stop this
            /// stream from matching its notifications.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.ServiceItemAdded> ServiceItemAdded => _tsc.RegisterObservable<Contracts.Notification.Maintenance.ServiceItemAdded>("N_ADDSREVITM");
            /// <summary>
            /// Update counterpart of ServiceItemAdded, registered the same way with its own fixed
            /// name.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.ServiceItemUpdated> ServiceItemUpdated => _tsc.RegisterObservable<Contracts.Notification.Maintenance.ServiceItemUpdated>("N_UPDSREVITM");

            /// <summary>
            /// Registered with its own fixed name for the kart component added notification type.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.KartComponentAdded> KartComponentAdded => _tsc.RegisterObservable<Contracts.Notification.Maintenance.KartComponentAdded>("N_ADDKTCOMP");
            /// <summary>
            /// Update counterpart of KartComponentAdded; same registration on each property read.
            /// </summary>
            public IObservable<Contracts.Notification.Maintenance.KartComponentUpdated> KartComponentUpdated => _tsc.RegisterObservable<Contracts.Notification.Maintenance.KartComponentUpdated>("N_UPDKTCOMP");

            /// <summary>
            /// The interval number is paired with an interval type object; both are sent as given,
            /// and no check ties the number to the type.
            /// </summary>
            public Task<Contracts.Command.Maintenance.AddServiceItemArgs.Response> AddServiceItem(string code, string description, Contracts.Dto.Maintenance.ServiceIntervalTypeInfo intervalType, int interval) =>
                _tsc.Query<Contracts.Command.Maintenance.AddServiceItemArgs, Contracts.Command.Maintenance.AddServiceItemArgs.Response>(Contracts.Command.Maintenance.AddServiceItemArgs.Command, new Contracts.Command.Maintenance.AddServiceItemArgs
                {
                    Code = code,
                    Description = description,
                    IntervalType = intervalType,
                    Interval = interval
                });

            /// <summary>
            /// Same fields as AddServiceItem plus the id of the item to change; all values replace
            /// what the caller passes, with no partial update here.
            /// </summary>
            public Task<Contracts.Command.Maintenance.UpdateServiceItemArgs.Response> UpdateServiceItem(int serviceItemId, string code, string description, Contracts.Dto.Maintenance.ServiceIntervalTypeInfo intervalType, int interval) =>
                _tsc.Query<Contracts.Command.Maintenance.UpdateServiceItemArgs, Contracts.Command.Maintenance.UpdateServiceItemArgs.Response>(Contracts.Command.Maintenance.UpdateServiceItemArgs.Command, new Contracts.Command.Maintenance.UpdateServiceItemArgs
                {
                    ServiceItemId = serviceItemId,
                    Code = code,
                    Description = description,
                    IntervalType = intervalType,
                    Interval = interval
                });

            /// <summary>
            /// Uses the explicit empty parentheses before the initializer, which is the same as the
            /// other calls here; code and description go through unchanged.
            /// </summary>
            public Task<Contracts.Command.Maintenance.AddKartComponentArgs.Response> AddKartComponent(string code, string description) =>
                _tsc.Query<Contracts.Command.Maintenance.AddKartComponentArgs, Contracts.Command.Maintenance.AddKartComponentArgs.Response>(Contracts.Command.Maintenance.AddKartComponentArgs.Command, new Contracts.Command.Maintenance.AddKartComponentArgs()
                {
                    Code = code,
                    Description = description
                });

            /// <summary>
            /// Component id plus the two text fields; a matching KartComponentUpdated notification
            /// is exposed above.
            /// </summary>
            public Task<Contracts.Command.Maintenance.UpdateKartComponentArgs.Response> UpdateKartComponent(int componentId, string code, string description) =>
                _tsc.Query<Contracts.Command.Maintenance.UpdateKartComponentArgs, Contracts.Command.Maintenance.UpdateKartComponentArgs.Response>(Contracts.Command.Maintenance.UpdateKartComponentArgs.Command, new Contracts.Command.Maintenance.UpdateKartComponentArgs
                {
                    ComponentId = componentId,
                    Code = code,
                    Description = description
                });

            /// <summary>
            /// Empty-args read; RecordSafetyChecks below records completed checks.
            /// </summary>
            public Task<Contracts.Command.Maintenance.GetKartSafetyChecksArgs.Response> GetKartSafetyChecks() =>
                _tsc.Query<Contracts.Command.Maintenance.GetKartSafetyChecksArgs, Contracts.Command.Maintenance.GetKartSafetyChecksArgs.Response>(Contracts.Command.Maintenance.GetKartSafetyChecksArgs.Command, new Contracts.Command.Maintenance.GetKartSafetyChecksArgs());

            /// <summary>
            /// Records one completion time and one performer for every kart id in the array; an
            /// empty or null array is passed through without local handling.
            /// </summary>
            public Task<Contracts.Command.Maintenance.RecordKartSafetyChecksArgs.Response> RecordSafetyChecks(int[] kartIds, DateTime timeChecksCompleted, string checksPerformedBy) =>
                _tsc.Query<Contracts.Command.Maintenance.RecordKartSafetyChecksArgs, Contracts.Command.Maintenance.RecordKartSafetyChecksArgs.Response>(Contracts.Command.Maintenance.RecordKartSafetyChecksArgs.Command, new Contracts.Command.Maintenance.RecordKartSafetyChecksArgs
                {
                    KartIds = kartIds,
                    TimeChecksCompleted = timeChecksCompleted,
                    ChecksPerformedBy = checksPerformedBy
                });

            /// <summary>
            /// Empty-args query; the service decides which items count as upcoming.
            /// </summary>
            public Task<Contracts.Command.Maintenance.GetUpcomingServiceItemsArgs.Response> GetUpcomingServiceItems() =>
                _tsc.Query<Contracts.Command.Maintenance.GetUpcomingServiceItemsArgs, Contracts.Command.Maintenance.GetUpcomingServiceItemsArgs.Response>(Contracts.Command.Maintenance.GetUpcomingServiceItemsArgs.Command, new Contracts.Command.Maintenance.GetUpcomingServiceItemsArgs());

            /// <summary>
            /// The notes parameter is stored in the Text field of the args.
            /// </summary>
            public Task<Contracts.Command.Maintenance.AddKartReportArgs.Response> AddKartReport(int kartId, string notes) =>
                _tsc.Query<Contracts.Command.Maintenance.AddKartReportArgs, Contracts.Command.Maintenance.AddKartReportArgs.Response>(Contracts.Command.Maintenance.AddKartReportArgs.Command, new Contracts.Command.Maintenance.AddKartReportArgs
                {
                    KartId = kartId,
                    Text = notes
                });

            /// <summary>
            /// A single flag selects whether acknowledged reports are included; false is sent just
            /// as it is, not left out.
            /// </summary>
            public Task<Contracts.Command.Maintenance.GetKartReportsArgs.Response> GetKartReports(bool showAcknowledged) =>
                _tsc.Query<Contracts.Command.Maintenance.GetKartReportsArgs, Contracts.Command.Maintenance.GetKartReportsArgs.Response>(Contracts.Command.Maintenance.GetKartReportsArgs.Command, new Contracts.Command.Maintenance.GetKartReportsArgs
                {
                    ShowAcknowledged = showAcknowledged
                });

            /// <summary>
            /// Needs both the kart id and the report id; AcknowledgeKartReport does not look either
            /// up locally.
            /// </summary>
            public Task<Contracts.Command.Maintenance.AcknowledgeKartReportArgs.Response> AcknowledgeKartReport(int kartId, int kartReportId) =>
                _tsc.Query<Contracts.Command.Maintenance.AcknowledgeKartReportArgs, Contracts.Command.Maintenance.AcknowledgeKartReportArgs.Response>(Contracts.Command.Maintenance.AcknowledgeKartReportArgs.Command, new Contracts.Command.Maintenance.AcknowledgeKartReportArgs
                {
                    KartId = kartId,
                    KartReportId = kartReportId
                });

            /// <summary>
            /// Uses GetMechanicsArgs from the Contracts.Command namespace itself, not the
            /// Maintenance sub-namespace that the other calls in this class use.
            /// </summary>
            public Task<Contracts.Command.GetMechanicsArgs.Response> GetMechanics() =>
                _tsc.Query<Contracts.Command.GetMechanicsArgs, Contracts.Command.GetMechanicsArgs.Response>(Contracts.Command.GetMechanicsArgs.Command, new Contracts.Command.GetMechanicsArgs());

            /// <summary>
            /// Only a name is sent; the new id comes back in the response.
            /// </summary>
            public Task<Contracts.Command.Maintenance.AddMechanicArgs.Response> AddMechanic(string name) =>
                _tsc.Query<Contracts.Command.Maintenance.AddMechanicArgs, Contracts.Command.Maintenance.AddMechanicArgs.Response>(Contracts.Command.Maintenance.AddMechanicArgs.Command, new Contracts.Command.Maintenance.AddMechanicArgs
                {
                    Name = name
                });

            /// <summary>
            /// The archived flag is part of the update, so passing false on an archived mechanic
            /// sends an explicit false value.
            /// </summary>
            public Task<Contracts.Command.Maintenance.UpdateMechanicArgs.Response> UpdateMechanic(int id, string name, bool archived) =>
                _tsc.Query<Contracts.Command.Maintenance.UpdateMechanicArgs, Contracts.Command.Maintenance.UpdateMechanicArgs.Response>(Contracts.Command.Maintenance.UpdateMechanicArgs.Command, new Contracts.Command.Maintenance.UpdateMechanicArgs
                {
                    Id = id,
                    Name = name,
                    Archived = archived
                });
        }

        /// <summary>
        /// Database backup and restore; both calls pass an extra numeric argument to Query that
        /// other classes mostly omit.
        /// </summary>
        public class ToolsImpl : ITools
        {
            /// <summary>
            /// Set once in the constructor and used by both operations.
            /// </summary>
            readonly TimingServiceClient _tsc;

            /// <summary>
            /// Internal constructor; the owning client passes itself in.
            /// </summary>
            internal ToolsImpl(TimingServiceClient tsc)
            {
                // Stored as given with no null check.
                _tsc = tsc;
            }

            /// <summary>
            /// The backup path is a string sent to the service as-is; the third Query argument,
            /// 600, is the same value used by RestoreDatabase.
            /// </summary>
            public Task<Contracts.Command.Tools.BackupDatabaseArgs.Response> BackupDatabase(string backupPath) =>
                _tsc.Query<Contracts.Command.Tools.BackupDatabaseArgs, Contracts.Command.Tools.BackupDatabaseArgs.Response>(Contracts.Command.Tools.BackupDatabaseArgs.Command, new Contracts.Command.Tools.BackupDatabaseArgs
                {
                    BackupPath = backupPath
                }, 600);

            /// <summary>
            /// The retainLocalSettings flag travels with the file path; both go through unchanged,
            /// again with 600 as Query's third argument.
            /// </summary>
            public Task<Contracts.Command.Tools.RestoreDatabaseArgs.Response> RestoreDatabase(string pathOfFileToRestore, bool retainLocalSettings) =>
                _tsc.Query<Contracts.Command.Tools.RestoreDatabaseArgs, Contracts.Command.Tools.RestoreDatabaseArgs.Response>(Contracts.Command.Tools.RestoreDatabaseArgs.Command, new Contracts.Command.Tools.RestoreDatabaseArgs
                {
                    PathOfFileToRestore = pathOfFileToRestore,
                    RetainLocalSettings = retainLocalSettings
                }, 600);
        }

        /// <summary>
        /// Holds one analysis query routed through the owning client.
        /// </summary>
        public class AnalysisImpl : IAnalysis
        {
            /// <summary>
            /// Set once in the constructor; the only state this class keeps.
            /// </summary>
            readonly TimingServiceClient _tsc;

            /// <summary>
            /// Internal constructor, same pattern as the other nested classes.
            /// </summary>
            internal AnalysisImpl(TimingServiceClient tsc)
            {
                // The reference is stored without any check.
                _tsc = tsc;
            }

            /// <summary>
            /// The from and to values are sent unchanged; this method neither orders them nor
            /// checks the span.
            /// </summary>
            public Task<Contracts.Command.Analysis.GetPassingAnalysisArgs.Response> GetPassingAnalysis(DateTime from, DateTime to)
                => _tsc.Query<Contracts.Command.Analysis.GetPassingAnalysisArgs, Contracts.Command.Analysis.GetPassingAnalysisArgs.Response>(Contracts.Command.Analysis.GetPassingAnalysisArgs.Command, new Contracts.Command.Analysis.GetPassingAnalysisArgs
                {
                    From = from,
                    To = to
                });
        }

        public partial class TvImpl : ITv
        {
            /// <summary>
            /// Set once in the constructor; every TV property and method reaches the service
            /// through it.
            /// </summary>
            readonly TimingServiceClient _tsc;

            /// <summary>
            /// Internal constructor; the owning client passes itself in.
            /// </summary>
            internal TvImpl(TimingServiceClient tsc)
            {
                // Stored without a null check, like the other nested classes.
                _tsc = tsc;
            }

            /// <summary>
            /// Each read of these properties calls RegisterObservable again with the name string.
            /// The strings must match, character for character, the notification names the service
            /// sends, or the observable will never fire. They are kept exactly as they stand.
            /// </summary>
            public IObservable<Contracts.Notification.TvPlayListAdded> TvPlayListAdded => _tsc.RegisterObservable<Contracts.Notification.TvPlayListAdded>("N_ADDTVPLYLST");
            /// <summary>
            /// Update counterpart of TvPlayListAdded, registered with its own fixed name string.
            /// </summary>
            public IObservable<Contracts.Notification.TvPlayListUpdated> TvPlayListUpdated => _tsc.RegisterObservable<Contracts.Notification.TvPlayListUpdated>("N_UPDDTVPLYLST");
            /// <summary>
            /// Configuration-added stream; configurations also have update and delete streams
            /// below.
            /// </summary>
            public IObservable<Contracts.Notification.TvConfigurationAdded> TvConfigurationAdded => _tsc.RegisterObservable<Contracts.Notification.TvConfigurationAdded>("N_ADDTVCFG");
            /// <summary>
            /// Fires for configuration updates, such as the ones UpdateTvConfiguration sends.
            /// </summary>
            public IObservable<Contracts.Notification.TvConfigurationUpdated> TvConfigurationUpdated => _tsc.RegisterObservable<Contracts.Notification.TvConfigurationUpdated>("N_UPDTVCFG");
            /// <summary>
            /// The only delete notification in this file; it pairs with DeleteTvConfiguration
            /// below.
            /// </summary>
            public IObservable<Contracts.Notification.TvConfigurationDeleted> TvConfigurationDeleted => _tsc.RegisterObservable<Contracts.Notification.TvConfigurationDeleted>("N_DELTVCFG");

            /// <summary>
            /// Four identifying strings are sent together and any of them may be null; this call
            /// passes 15 as the third Query argument, unlike the other TV calls.
            /// </summary>
            public Task<Contracts.Command.Tv.GetTvConfigurationArgs.Response> GetTvConfiguration(string ipAddress, string macAddress, string hostname, string screenId)
                => _tsc.Query<Contracts.Command.Tv.GetTvConfigurationArgs, Contracts.Command.Tv.GetTvConfigurationArgs.Response>(Contracts.Command.Tv.GetTvConfigurationArgs.Command, new Contracts.Command.Tv.GetTvConfigurationArgs
                {
                    IpAddress = ipAddress,
                    MacAddress = macAddress,
                    Hostname = hostname,
                    ScreenId = screenId
                }, 15);

            /// <summary>
            /// Screen width and height are nullable and go through as null when not given;
            /// playlistId is stored as TvPlaylistId.
            /// </summary>
            public Task<Contracts.Command.Tv.UpdateTvConfigurationArgs.Response> UpdateTvConfiguration(int tvConfigurationId, string friendlyName, int? screenWidth, int? screenHeight, int playlistId, bool showBorder)
                => _tsc.Query<Contracts.Command.Tv.UpdateTvConfigurationArgs, Contracts.Command.Tv.UpdateTvConfigurationArgs.Response>(Contracts.Command.Tv.UpdateTvConfigurationArgs.Command, new Contracts.Command.Tv.UpdateTvConfigurationArgs
                {
                    TvConfigurationId = tvConfigurationId,
                    FriendlyName = friendlyName,
                    ScreenWidth = screenWidth,
                    ScreenHeight = screenHeight,
                    TvPlaylistId = playlistId,
                    ShowBorder = showBorder
                });

            /// <summary>
            /// Sends only the configuration id; subscribers to TvConfigurationDeleted see the
            /// matching notification.
            /// </summary>
            public Task<Contracts.Command.Tv.DeleteTvConfigurationArgs.Response> DeleteTvConfiguration(int tvConfigurationId)
                => _tsc.Query<Contracts.Command.Tv.DeleteTvConfigurationArgs, Contracts.Command.Tv.DeleteTvConfigurationArgs.Response>(Contracts.Command.Tv.DeleteTvConfigurationArgs.Command, new Contracts.Command.Tv.DeleteTvConfigurationArgs
                {
                    TvConfigurationId = tvConfigurationId
                });

            /// <summary>
            /// Empty-args query returning all configurations the service reports.
            /// </summary>
            public Task<Contracts.Command.Tv.GetTvConfigurationsArgs.Response> GetTvConfigurations()
                => _tsc.Query<Contracts.Command.Tv.GetTvConfigurationsArgs, Contracts.Command.Tv.GetTvConfigurationsArgs.Response>(Contracts.Command.Tv.GetTvConfigurationsArgs.Command, new Contracts.Command.Tv.GetTvConfigurationsArgs());

            /// <summary>
            /// The items array is sent as the same reference; its order and contents are not
            /// checked here.
            /// </summary>
            public Task<Contracts.Command.Tv.AddPlaylistArgs.Response> AddPlaylist(string name, Contracts.Dto.Tv.TvPlaylistItemInfo[] items)
                => _tsc.Query<Contracts.Command.Tv.AddPlaylistArgs, Contracts.Command.Tv.AddPlaylistArgs.Response>(Contracts.Command.Tv.AddPlaylistArgs.Command, new Contracts.Command.Tv.AddPlaylistArgs
                {
                    Name = name,
                    Items = items
                });

            /// <summary>
            /// Empty-args query for the list that AddPlaylist and UpdatePlaylist change.
            /// </summary>
            public Task<Contracts.Command.Tv.GetPlaylistsArgs.Response> GetPlaylists()
                => _tsc.Query<Contracts.Command.Tv.GetPlaylistsArgs, Contracts.Command.Tv.GetPlaylistsArgs.Response>(Contracts.Command.Tv.GetPlaylistsArgs.Command, new Contracts.Command.Tv.GetPlaylistsArgs());

            /// <summary>
            /// Replaces name, items and archived state together, so callers must resend the full
            /// item array rather than only changed items.
            /// </summary>
            public Task<Contracts.Command.Tv.UpdatePlaylistArgs.Response> UpdatePlaylist(int id, string name, Contracts.Dto.Tv.TvPlaylistItemInfo[] items, bool archived)
                => _tsc.Query<Contracts.Command.Tv.UpdatePlaylistArgs, Contracts.Command.Tv.UpdatePlaylistArgs.Response>(Contracts.Command.Tv.UpdatePlaylistArgs.Command, new Contracts.Command.Tv.UpdatePlaylistArgs
                {
                    Id = id,
                    Name = name,
                    Items = items,
                    Archived = archived
                });

            /// <summary>
            /// Uses GetTvImagesArgs from the Contracts.Command namespace, not the Tv sub-namespace
            /// the other calls in this class use.
            /// </summary>
            public Task<Contracts.Command.GetTvImagesArgs.Response> GetTvImages()
                => _tsc.Query<Contracts.Command.GetTvImagesArgs, Contracts.Command.GetTvImagesArgs.Response>(Contracts.Command.GetTvImagesArgs.Command, new Contracts.Command.GetTvImagesArgs());
        }
    }
}
