/*
 * Exposes the client's request/response calls and its server notification streams. Each request
 * method copies its parameters into a new arguments object, pairs it with that arguments type's
 * Command value, and returns the Task from Query, typed to the arguments type's nested Response.
 * Parameters are not checked, so nulls and zeros are sent exactly as given. Each notification
 * property pairs a payload type with a fixed string key and returns whatever RegisterObservable or
 * RegisterMemoizedObservable yields for that key. Request methods and notification properties do
 * not call one another, so no call order is required between them.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using System;
using System.Threading.Tasks;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        #region ITimingServiceClient Members

        /// <summary>
        /// The four parameters map one-to-one onto the request's properties. A null tyreType or
        /// engine is not rejected and is sent as null.
        /// </summary>
        public Task<RegisterTyresArgs.Response> RegisterTyres(int sessionId, int eventCompetitorId, TyreTypeInfo tyreType, string engine)
        {
            return Query<RegisterTyresArgs, RegisterTyresArgs.Response>(RegisterTyresArgs.Command, new RegisterTyresArgs
            {
                SessionId = sessionId,
                EventCompetitorId = eventCompetitorId,
                TyreType = tyreType,
                Engine = engine
            });
        }


        /// <summary>
        /// The competitor is looked up by an external string identifier within the given event, and
        /// the resolved competitor comes back in the Response.
        /// </summary>
        public Task<LookupEventCompetitorArgs.Response> LookupEventCompetitor(int eventId, string externalCompetitorId)
        {
            return Query<LookupEventCompetitorArgs, LookupEventCompetitorArgs.Response>(LookupEventCompetitorArgs.Command, new LookupEventCompetitorArgs
            {
                EventId = eventId,
                ExternalCompetitorId = externalCompetitorId
            });
        }

        /// <summary>
        /// This is the only method here that passes a third argument to Query, the literal 120. It
        /// is also the only one that sends an UploadId. Apart from that, its fields match
        /// SaveUploadResultFile, so a field added to one usually belongs in both.
        /// </summary>
        public Task<UploadResultArgs.Response> UploadResult(int eventId, DateTime eventDate, String eventName, String eventCode, int[] sessionIds, int[] mergeIds, bool showInWebsiteEventList, Guid uploadId)
        {
            // Note that EventCode is set before EventDate and EventName here. The order of
            // assignments in an object initializer does not affect the request.
            return Query<UploadResultArgs, UploadResultArgs.Response>(UploadResultArgs.Command, new UploadResultArgs
            {
                EventId = eventId,
                EventCode = eventCode,
                EventDate = eventDate,
                EventName = eventName,
                SessionIds = sessionIds,
                MergeIds = mergeIds,
                ShowInWebsiteEventList = showInWebsiteEventList,
                UploadId = uploadId
            }, 120);
        }

        /// <summary>
        /// This method sends the same event, session, merge and website-list fields as
        /// UploadResult. It has no upload Guid, and its Query call takes only the two arguments
        /// used everywhere else.
        /// </summary>
        public Task<SaveUploadResultFileArgs.Response> SaveUploadResultFile(int eventId, DateTime eventDate, String eventName, String eventCode, int[] sessionIds, int[] mergeIds, bool showInWebsiteEventList)
        {
            return Query<SaveUploadResultFileArgs, SaveUploadResultFileArgs.Response>(SaveUploadResultFileArgs.Command, new SaveUploadResultFileArgs
            {
                EventId = eventId,
                EventCode = eventCode,
                EventDate = eventDate,
                EventName = eventName,
                SessionIds = sessionIds,
                MergeIds = mergeIds,
                ShowInWebsiteEventList = showInWebsiteEventList
            });
        }

        /// <summary>
        /// The only input is the event id, which is wrapped in its own arguments type so that the
        /// command constant selects the export.
        /// </summary>
        public Task<SaveTkzExportFileArgs.Response> SaveTkzExportFile(int eventId)
        {
            return Query<SaveTkzExportFileArgs, SaveTkzExportFileArgs.Response>(SaveTkzExportFileArgs.Command, new SaveTkzExportFileArgs
            {
                EventId = eventId
            });
        }

        /// <summary>
        /// The request is keyed on a single championship id. Any table content comes back in the
        /// Response, not from this client.
        /// </summary>
        public Task<UploadChampionshipTableArgs.Response> UploadChampionshipTable(int championshipId)
        {
            return Query<UploadChampionshipTableArgs, UploadChampionshipTableArgs.Response>(UploadChampionshipTableArgs.Command, new UploadChampionshipTableArgs
            {
                ChampionshipId = championshipId
            });
        }

        /// <summary>
        /// The display is addressed by name here, while TestDisplay below addresses one by numeric
        /// id.
        /// </summary>
        public Task<EnableDisplayArgs.Response> EnableDisplay(string displayName)
        {
            return Query<EnableDisplayArgs, EnableDisplayArgs.Response>(EnableDisplayArgs.Command, new EnableDisplayArgs
            {
                DisplayName = displayName
            });
        }

        /// <summary>
        /// A missing session or merge filter becomes 0 before sending. For example,
        /// GetSessionsRequiringGrids(5, null, 12) sends EventId 5, SessionId 0 and MergeId 12.
        /// Because of this, the request cannot tell a null filter from an explicit 0.
        /// </summary>
        public Task<GetSessionsRequiringGridsArgs.Response> GetSessionsRequiringGrids(int eventId, int? sessionId, int? mergeId)
        {
            return Query<GetSessionsRequiringGridsArgs, GetSessionsRequiringGridsArgs.Response>(GetSessionsRequiringGridsArgs.Command, new GetSessionsRequiringGridsArgs
            {
                EventId = eventId,
                SessionId = sessionId ?? 0,
                MergeId = mergeId ?? 0
            });
        }

        /// <summary>
        /// This is the write half of a pair with GetSessionWeather. Both are keyed only by session
        /// id, and the WeatherStatusInfo is sent as given.
        /// </summary>
        public Task<SetSessionWeatherArgs.Response> SetSessionWeather(int sessionId, WeatherStatusInfo weather)
        {
            return Query<SetSessionWeatherArgs, SetSessionWeatherArgs.Response>(SetSessionWeatherArgs.Command, new SetSessionWeatherArgs
            {
                SessionId = sessionId,
                Weather = weather
            });
        }

        /// <summary>
        /// The weather for one session comes back in the Response. Nothing is cached here, so each
        /// call issues a new query.
        /// </summary>
        public Task<GetSessionWeatherArgs.Response> GetSessionWeather(int sessionId)
        {
            return Query<GetSessionWeatherArgs, GetSessionWeatherArgs.Response>(GetSessionWeatherArgs.Command, new GetSessionWeatherArgs
            {
                SessionId = sessionId
            });
        }

        /// <summary>
        /// The args object holds the caller's array itself, not a copy. A null or empty array is
        /// passed through unchanged.
        /// </summary>
        public Task<AddClassesToEventArgs.Response> AddClassesToEvent(int eventId, RaceClassSelectionDto[] classes)
        {
            return Query<AddClassesToEventArgs, AddClassesToEventArgs.Response>(AddClassesToEventArgs.Command, new AddClassesToEventArgs
            {
                EventId = eventId,
                Classes = classes,
            });
        }

        /// <summary>
        /// The parameter names differ from the property names: firstTx maps to
        /// FirstTransponderNumber and missingTxps maps to MissingTransponderNumbers. The allocation
        /// type travels alongside both the event id and the championship id.
        /// </summary>
        public Task<AllocateTranspondersArgs.Response> AllocateTransponders(int eventId, int championshipId, int firstTx, int[] missingTxps, AllocationTypeInfo allocationType)
        {
            return Query<AllocateTranspondersArgs, AllocateTranspondersArgs.Response>(AllocateTranspondersArgs.Command, new AllocateTranspondersArgs
            {
                EventId = eventId,
                ChampionshipId = championshipId,
                FirstTransponderNumber = firstTx,
                MissingTransponderNumbers = missingTxps,
                AllocationType = allocationType,
            });
        }

        /// <summary>
        /// Setting includeArchived to false or true is the only filter. The scheme list itself
        /// comes back in the Response.
        /// </summary>
        public Task<GetPenaltySchemesArgs.Response> GetPenaltySchemes(bool includeArchived)
        {
            return Query<GetPenaltySchemesArgs, GetPenaltySchemesArgs.Response>(GetPenaltySchemesArgs.Command, new GetPenaltySchemesArgs
            {
                IncludeArchived = includeArchived
            });
        }

        /// <summary>
        /// A single scheme is fetched by id, and no existence check is made before sending.
        /// </summary>
        public Task<GetPenaltySchemeArgs.Response> GetPenaltyScheme(int penaltySchemeId)
        {
            return Query<GetPenaltySchemeArgs, GetPenaltySchemeArgs.Response>(GetPenaltySchemeArgs.Command, new GetPenaltySchemeArgs
            {
                PenaltySchemeId = penaltySchemeId
            });
        }

        /// <summary>
        /// Add and Update take the same PenaltySchemeInfo shape. Only the arguments type, and so
        /// its Command value, decides whether the scheme is created or changed.
        /// </summary>
        public Task<AddPenaltySchemeArgs.Response> AddPenaltyScheme(PenaltySchemeInfo ps)
        {
            return Query<AddPenaltySchemeArgs, AddPenaltySchemeArgs.Response>(AddPenaltySchemeArgs.Command, new AddPenaltySchemeArgs
            {
                PenaltyScheme = ps
            });
        }

        /// <summary>
        /// The whole PenaltySchemeInfo is sent rather than individual changed fields.
        /// </summary>
        public Task<UpdatePenaltySchemeArgs.Response> UpdatePenaltyScheme(PenaltySchemeInfo ps)
        {
            return Query<UpdatePenaltySchemeArgs, UpdatePenaltySchemeArgs.Response>(UpdatePenaltySchemeArgs.Command, new UpdatePenaltySchemeArgs
            {
                PenaltyScheme = ps
            });
        }

        /// <summary>
        /// Commands without parameters send a new empty arguments instance on every call, so the
        /// Command value alone selects the operation.
        /// </summary>
        public Task<RestartDecodersArgs.Response> RestartDecoders()
        {
            return Query<RestartDecodersArgs, RestartDecodersArgs.Response>(RestartDecodersArgs.Command, new RestartDecodersArgs());
        }

        /// <summary>
        /// This method follows the same empty-arguments pattern as RestartDecoders, with its own
        /// command.
        /// </summary>
        public Task<StartDecodersArgs.Response> StartDecoders()
        {
            return Query<StartDecodersArgs, StartDecodersArgs.Response>(StartDecodersArgs.Command, new StartDecodersArgs());
        }

        /// <summary>
        /// Report images and signature images use parallel get/add pairs that differ only in their
        /// arguments types.
        /// </summary>
        public Task<GetReportImagesArgs.Response> GetReportImages()
        {
            return Query<GetReportImagesArgs, GetReportImagesArgs.Response>(GetReportImagesArgs.Command, new GetReportImagesArgs());
        }

        /// <summary>
        /// The file name and raw bytes travel together in one request. A null array is not
        /// rejected, and the bytes are held by reference in the args object, not copied.
        /// </summary>
        public Task<AddReportImageArgs.Response> AddReportImage(string fileName, byte[] data)
        {
            return Query<AddReportImageArgs, AddReportImageArgs.Response>(AddReportImageArgs.Command, new AddReportImageArgs
            {
                FileName = fileName,
                ImageData = data
            });
        }

        /// <summary>
        /// This is the listing half of the signature-image pair, and it is built the same way as
        /// GetReportImages.
        /// </summary>
        public Task<GetSignatureImagesArgs.Response> GetSignatureImages()
        {
            return Query<GetSignatureImagesArgs, GetSignatureImagesArgs.Response>(GetSignatureImagesArgs.Command, new GetSignatureImagesArgs());
        }

        /// <summary>
        /// This method has the same shape as AddReportImage. Only the arguments type routes the
        /// bytes to signature images instead.
        /// </summary>
        public Task<AddSignatureImageArgs.Response> AddSignatureImage(string fileName, byte[] data)
        {
            return Query<AddSignatureImageArgs, AddSignatureImageArgs.Response>(AddSignatureImageArgs.Command, new AddSignatureImageArgs
            {
                FileName = fileName,
                ImageData = data
            });
        }

        /// <summary>
        /// The Response is expected to carry the settings groups that UpdateDisplaySettings sends.
        /// </summary>
        public Task<GetDisplaySettingsArgs.Response> GetDisplaySettings()
        {
            return Query<GetDisplaySettingsArgs, GetDisplaySettingsArgs.Response>(GetDisplaySettingsArgs.Command, new GetDisplaySettingsArgs());
        }

        /// <summary>
        /// All seven groups go in one request, so a caller changing one group still passes the
        /// other six. Any group passed as null is sent as null. Three names differ from their
        /// properties: liveTimingSettings maps to LiveTimingSettings, safetyLightSettings to
        /// SafetyLightSettings, and rMonitorSettings to RMonitorSettings.
        /// </summary>
        public Task<UpdateDisplaySettingsArgs.Response> UpdateDisplaySettings(SingleLineDisplaySettings singleLineDisplaySettings, MultiLineDisplaySettings[] multiLineDisplaySettings, LiveTimingDisplaySettings liveTimingSettings, EflagDisplaySettings eflagDisplaySettings, SafetyLightDisplaySettings safetyLightSettings, FlagPointInfo[] flagPoints, RMonitorDisplaySettings rMonitorSettings)
        {
            return Query<UpdateDisplaySettingsArgs, UpdateDisplaySettingsArgs.Response>(UpdateDisplaySettingsArgs.Command, new UpdateDisplaySettingsArgs
            {
                SingleLineDisplaySettings = singleLineDisplaySettings,
                MultiLineDisplaySettings = multiLineDisplaySettings,
                LiveTimingSettings = liveTimingSettings,
                EflagDisplaySettings = eflagDisplaySettings,
                SafetyLightSettings = safetyLightSettings,
                FlagPoints = flagPoints,
                RMonitorSettings = rMonitorSettings
            });
        }

        /// <summary>
        /// The display is addressed by its numeric id, unlike EnableDisplay, which takes a name.
        /// </summary>
        public Task<TestDisplayArgs.Response> TestDisplay(int displayId)
        {
            return Query<TestDisplayArgs, TestDisplayArgs.Response>(TestDisplayArgs.Command, new TestDisplayArgs
            {
                DisplayId = displayId
            });
        }

        /// <summary>
        /// The runs are scoped to one event id, and the result comes back in the Response.
        /// </summary>
        public Task<GetArriveAndDriveRunsArgs.Response> GetArriveAndDriveRuns(int eventId)
        {
            return Query<GetArriveAndDriveRunsArgs, GetArriveAndDriveRunsArgs.Response>(GetArriveAndDriveRunsArgs.Command, new GetArriveAndDriveRunsArgs
            {
                EventId = eventId
            });
        }

        /// <summary>
        /// Like the decoder commands, this takes no input. The empty args instance exists only so
        /// that Query has a request object.
        /// </summary>
        public Task<ShowClockOnLapCounterArgs.Response> ShowClockOnLapCounter()
        {
            return Query<ShowClockOnLapCounterArgs, ShowClockOnLapCounterArgs.Response>(ShowClockOnLapCounterArgs.Command, new ShowClockOnLapCounterArgs());
        }

        /// <summary>
        /// This is another parameterless command that uses the same empty-arguments pattern.
        /// </summary>
        public Task<RefreshRMonitorArgs.Response> RefreshRMonitor()
        {
            return Query<RefreshRMonitorArgs, RefreshRMonitorArgs.Response>(RefreshRMonitorArgs.Command, new RefreshRMonitorArgs());
        }

        #endregion ITimingServiceClient Members

        /// <summary>
        /// Each notification property is expression-bodied, so every read calls RegisterObservable
        /// again with the same key. The string key chooses the stream, and the generic argument is
        /// the payload type. The property name plays no part in the routing, so the key must stay
        /// exactly as written when a property is renamed.
        /// </summary>
        public IObservable<KartAdded> KartAdded => RegisterObservable<KartAdded>("N_KARTADD");

        public IObservable<KartUpdated> KartUpdated => RegisterObservable<KartUpdated>("N_UPDKART");

        public IObservable<TrackUpdated> TrackUpdated => RegisterObservable<TrackUpdated>("N_UPDTRK");

        public IObservable<TrackAdded> TrackAdded => RegisterObservable<TrackAdded>("N_ADDTRK");

        public IObservable<TrackRecordAdded> TrackRecordAdded => RegisterObservable<TrackRecordAdded>("N_ADDTRKRCD");

        public IObservable<TrackRecordUpdated> TrackRecordUpdated => RegisterObservable<TrackRecordUpdated>("N_UPDTRKRCD");

        public IObservable<TrackRecordDeleted> TrackRecordDeleted => RegisterObservable<TrackRecordDeleted>("N_DELTRKRCD");

        public IObservable<PromoterAdded> PromoterAdded => RegisterObservable<PromoterAdded>("N_ADDPRMTR");

        public IObservable<PromoterUpdated> PromoterUpdated => RegisterObservable<PromoterUpdated>("N_UODPRMTR");

        public IObservable<RaceClassAdded> RaceClassAdded => RegisterObservable<RaceClassAdded>("N_ADDRACLS");

        public IObservable<RaceClassUpdated> RaceClassUpdated => RegisterObservable<RaceClassUpdated>("N_UPDCLS");

        public IObservable<PrinterAdded> PrinterAdded => RegisterObservable<PrinterAdded>("N_ADDPRT");

        public IObservable<PrinterUpdated> PrinterUpdated => RegisterObservable<PrinterUpdated>("N_UPDDPRT");

        public IObservable<PrinterDeleted> PrinterDeleted => RegisterObservable<PrinterDeleted>("N_PRTSDEL");

        public IObservable<PointSchemeAdded> PointSchemeAdded => RegisterObservable<PointSchemeAdded>("N_ADDPTSCHM");

        public IObservable<PointSchemeUpdated> PointSchemeUpdated => RegisterObservable<PointSchemeUpdated>("N_UPDPTSCHM");

        /// <summary>
        /// These three properties carry timing values for the running session, the next-session
        /// countdown and the session clock, each under its own key.
        /// </summary>
        public IObservable<RemainingDurationChanged> RemainingDurationChanged => RegisterObservable<RemainingDurationChanged>("N_REMDUR");

        public IObservable<NextSessionCountdownChanged> NextSessionCountdownChanged => RegisterObservable<NextSessionCountdownChanged>("N_NSESCNTD");

        public IObservable<SessionTimeChanged> SessionTimeChanged => RegisterObservable<SessionTimeChanged>("N_SESTIME");

        /// <summary>
        /// Unlike every other notification in this class, TimingStateChanged goes through
        /// RegisterMemoizedObservable rather than RegisterObservable. Keep that distinction if this
        /// line is rewritten or the notifications are regrouped.
        /// </summary>
        public IObservable<TimingStateChanged> TimingStateChanged => RegisterMemoizedObservable<TimingStateChanged>("N_TSTATE");

        public IObservable<SessionTimerPaused> SessionTimerPaused => RegisterObservable<SessionTimerPaused>("N_SESTMRPSD");

        public IObservable<SessionTimerResumed> SessionTimerResumed => RegisterObservable<SessionTimerResumed>("N_SESTMRRES");

        /// <summary>
        /// Session state, warnings and session events each have their own key and payload type, so
        /// subscribers choose exactly which of these changes they receive.
        /// </summary>
        public IObservable<SessionStateChanged> SessionStateChanged => RegisterObservable<SessionStateChanged>("N_SESSTATE");

        public IObservable<SessionWarning> SessionWarning => RegisterObservable<SessionWarning>("N_WARN");

        public IObservable<SessionEventAdded> SessionEventAdded => RegisterObservable<SessionEventAdded>("N_SESEVTADD");

        public IObservable<SessionEventUpdated> SessionEventUpdated => RegisterObservable<SessionEventUpdated>("N_SESEVTUPD");

        /// <summary>
        /// Live results, confirmed results and merged results arrive as three separate streams, so
        /// a subscriber needing all three must subscribe to each one.
        /// </summary>
        public IObservable<SessionResultChanged> SessionResultChanged => RegisterObservable<SessionResultChanged>("N_RESULT");

        public IObservable<ConfirmedResultChanged> ConfirmedResultChanged => RegisterObservable<ConfirmedResultChanged>("N_UPDSESCNFRES");

        public IObservable<MergeResultChanged> MergeResultChanged => RegisterObservable<MergeResultChanged>("N_UPDMERGRES");
        
        /// <summary>
        /// Tyre registration and kart maintenance changes are published here, separately from the
        /// request methods that may cause them.
        /// </summary>
        public IObservable<TyresRegistered> TyresRegistered => RegisterObservable<TyresRegistered>("N_TYREREG");

        public IObservable<KartComponentChanged> KartComponentChanged => RegisterObservable<KartComponentChanged>("N_KARTCMPCHG");

        public IObservable<KartItemServiced> KartItemServiced => RegisterObservable<KartItemServiced>("N_KARTITMSRVC");

        public IObservable<KartSafetyChecked> KartSafetyChecked => RegisterObservable<KartSafetyChecked>("N_KARTSFTYCHK");

        public IObservable<KartReportAdded> KartReportAdded => RegisterObservable<KartReportAdded>("N_ADKTRPT");

        public IObservable<CircuitSafetyChecksComplete> CircuitSafetyChecksComplete => RegisterObservable<CircuitSafetyChecksComplete>("N_CIRCHKCMPLT");

        public IObservable<TransponderUpdated> TransponderUpdated => RegisterObservable<TransponderUpdated>("N_UPDTXP");

        public IObservable<TransponderMapUpdated> TransponderMapUpdated => RegisterObservable<TransponderMapUpdated>("N_TXMAPUPD");

        public IObservable<ChampionshipUpdated> ChampionshipUpdated => RegisterObservable<ChampionshipUpdated>("N_UPDCHAMP");

        public IObservable<ChampionshipAdded> ChampionshipAdded => RegisterObservable<ChampionshipAdded>("N_ADDCHAMP");

        /// <summary>
        /// Passings, auxiliary inputs and first contacts each arrive on a separate stream.
        /// </summary>
        public IObservable<PassingAdded> PassingAdded => RegisterObservable<PassingAdded>("N_PASADD");

        public IObservable<AuxInputAdded> AuxInputAdded => RegisterObservable<AuxInputAdded>("N_AUXINPADD");

        public IObservable<FirstContactReceived> FirstContactReceived => RegisterObservable<FirstContactReceived>("N_FSTCTRCV");

        /// <summary>
        /// The property is named PassingUpdated, but its payload type is PassingsUpdated. Callers
        /// refer to the property name.
        /// </summary>
        public IObservable<PassingsUpdated> PassingUpdated => RegisterObservable<PassingsUpdated>("N_PASUPD");

        public IObservable<LapsChanged> LapsChanged => RegisterObservable<LapsChanged>("N_LPSCHG");

        /// <summary>
        /// Competitor add, update, delete and merge each use a distinct key, so a subscriber
        /// tracking competitors needs all four.
        /// </summary>
        public IObservable<CompetitorAdded> CompetitorAdded => RegisterObservable<CompetitorAdded>("N_ADDCOMP");

        public IObservable<CompetitorUpdated> CompetitorUpdated => RegisterObservable<CompetitorUpdated>("N_UPDCOMP");
        
        public IObservable<CompetitorDeleted> CompetitorDeleted => RegisterObservable<CompetitorDeleted>("N_DLTCOMP");

        public IObservable<CompetitorMerged> CompetitorMerged => RegisterObservable<CompetitorMerged>("N_COMPMRGD");

        public IObservable<ChampionshipChanged> ChampionshipChanged => RegisterObservable<ChampionshipChanged>("N_CHAMPCHGD");

        public IObservable<CompetitorGroupsChanged> CompetitorGroupsChanged => RegisterObservable<CompetitorGroupsChanged>("N_COMPGRPSCHG");

        /// <summary>
        /// Event additions and updates close the list. Like all properties except
        /// TimingStateChanged, they go through RegisterObservable.
        /// </summary>
        public IObservable<EventAdded> EventAdded => RegisterObservable<EventAdded>("N_ADDEVT");

        public IObservable<EventUpdated> EventUpdated => RegisterObservable<EventUpdated>("N_UPDEVT");
    }
}
