/*
 * Wraps timing, event, track, track-record, kart-maintenance, circuit-safety and promoter requests
 * behind plain method calls. Each method copies its parameters into a new arguments object and
 * pairs it with that type's Command value. It returns the Task from the generic Query helper, or
 * from CachedQuery in GetTracks, without awaiting it. No method here keeps or reads state of its
 * own, so the calls need no order among themselves; any ordering or caching is left to Query and
 * CachedQuery. Each method's result type is the nested Response of the arguments type it sends.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        /// <summary>
        /// raceTime is optional. When it is left out, null goes into RaceTime and nothing is worked
        /// out here, so the caller decides whether a specific race time goes with the command.
        /// </summary>
        public Task<PauseTimerArgs.Response> PauseTimer(int sessionId, TimeSpan? raceTime = null)
        {
            // The method is not async and hands back Query's Task directly. An exception Query
            // throws before returning therefore reaches the caller at this call, and later
            // failures show up only when the returned Task is awaited.
            return Query<PauseTimerArgs, PauseTimerArgs.Response>(PauseTimerArgs.Command, new PauseTimerArgs { SessionId = sessionId,RaceTime = raceTime });
        }

        /// <summary>
        /// This is the counterpart of PauseTimer, but it sends only the session id, so no race time
        /// can be given when resuming.
        /// </summary>
        public Task<ResumeTimerArgs.Response> ResumeTimer(int sessionId)
        {
            return Query<ResumeTimerArgs, ResumeTimerArgs.Response>(ResumeTimerArgs.Command, new ResumeTimerArgs { SessionId = sessionId });
        }

        /// <summary>
        /// Only the session id is sent. Nothing here checks the session's state first, so any int
        /// goes out as given.
        /// </summary>
        public Task<AllCompetitorsFinishedArgs.Response> AllCompetitorsFinished(int sessionId)
        {
            return Query<AllCompetitorsFinishedArgs, AllCompetitorsFinishedArgs.Response>(AllCompetitorsFinishedArgs.Command, new AllCompetitorsFinishedArgs { SessionId = sessionId });
        }

        /// <summary>
        /// This takes no input. The empty initializer builds the same default ResynchronizeArgs as
        /// a bare constructor call would.
        /// </summary>
        public Task<ResynchronizeArgs.Response> Resynchronize()
        {
            return Query<ResynchronizeArgs, ResynchronizeArgs.Response>(ResynchronizeArgs.Command, new ResynchronizeArgs { });
        }

        public Task<RemainingSessionsArgs.Response> GetRemainingSessions(int eventId)
        {
            return Query<RemainingSessionsArgs, RemainingSessionsArgs.Response>(RemainingSessionsArgs.Command, new RemainingSessionsArgs { EventId = eventId });
        }

        /// <summary>
        /// Both bounds are nullable and are forwarded unchanged, so any open-ended range handling
        /// belongs to the receiver. Example: FindEvents(null, d) sends FromDate = null and ToDate =
        /// d.
        /// </summary>
        public Task<FindEventsArgs.Response> FindEvents(DateTime? fromDate, DateTime? toDate)
        {
            return Query<FindEventsArgs, FindEventsArgs.Response>(FindEventsArgs.Command, new FindEventsArgs { FromDate = fromDate, ToDate = toDate });
        }

        /// <summary>
        /// This is the single-event counterpart of FindEvents; it is keyed by id alone, with no
        /// date filter.
        /// </summary>
        public Task<FindEventArgs.Response> FindEvent(int eventId)
        {
            return Query<FindEventArgs, FindEventArgs.Response>(FindEventArgs.Command, new FindEventArgs { EventId = eventId });
        }

        /// <summary>
        /// The fully qualified names bind these argument types to ObriNoService.Contracts.Command,
        /// whatever the Maintenance using directive also brings into scope. The same spelling
        /// recurs in the next three methods and in GetTrack, so keep it when copying one of them.
        /// </summary>
        public Task<ObriNoService.Contracts.Command.GetEventDatesArgs.Response> GetEventDates()
        {
            return Query<ObriNoService.Contracts.Command.GetEventDatesArgs, ObriNoService.Contracts.Command.GetEventDatesArgs.Response>(ObriNoService.Contracts.Command.GetEventDatesArgs.Command, new ObriNoService.Contracts.Command.GetEventDatesArgs { });
        }

        public Task<ObriNoService.Contracts.Command.GetEventSettingsArgs.Response> GetEventSettings(int eventId)
        {
            return Query<ObriNoService.Contracts.Command.GetEventSettingsArgs, ObriNoService.Contracts.Command.GetEventSettingsArgs.Response>(ObriNoService.Contracts.Command.GetEventSettingsArgs.Command, new ObriNoService.Contracts.Command.GetEventSettingsArgs { EventId = eventId });
        }

        public Task<ObriNoService.Contracts.Command.GetEventChampionshipsArgs.Response> GetEventChampionships(int eventId)
        {
            return Query<ObriNoService.Contracts.Command.GetEventChampionshipsArgs, ObriNoService.Contracts.Command.GetEventChampionshipsArgs.Response>(ObriNoService.Contracts.Command.GetEventChampionshipsArgs.Command, new ObriNoService.Contracts.Command.GetEventChampionshipsArgs { EventId = eventId });
        }

        /// <summary>
        /// No id is passed, so which event counts as current is not chosen on this side; it is only
        /// requested.
        /// </summary>
        public Task<ObriNoService.Contracts.Command.GetCurrentEventArgs.Response> GetCurrentEvent()
        {
            return Query<ObriNoService.Contracts.Command.GetCurrentEventArgs, ObriNoService.Contracts.Command.GetCurrentEventArgs.Response>(ObriNoService.Contracts.Command.GetCurrentEventArgs.Command, new ObriNoService.Contracts.Command.GetCurrentEventArgs { });
        }

        /// <summary>
        /// Unlike FindEvents, both bounds here are required DateTime values, so neither end of the
        /// range can be left open; from and to land in FromDate and ToDate.
        /// </summary>
        public Task<FindSessionsArgs.Response> FindSessions(DateTime from, DateTime to)
        {
            return Query<FindSessionsArgs, FindSessionsArgs.Response>(FindSessionsArgs.Command, new FindSessionsArgs { FromDate = from, ToDate = to });
        }

        /// <summary>
        /// This is the only call in the file that goes through CachedQuery instead of Query, and
        /// forceReload is handed to it unchanged. The arguments object has no fields set here, so
        /// forceReload is the only input that varies between calls.
        /// </summary>
        public Task<GetTracksArgs.Response> GetTracks(bool forceReload)
        {
            return CachedQuery<GetTracksArgs, GetTracksArgs.Response>(GetTracksArgs.Command, new GetTracksArgs { }, forceReload);
        }

        /// <summary>
        /// This fetches one track by id through plain Query, with no forceReload flag, unlike
        /// GetTracks.
        /// </summary>
        public Task<ObriNoService.Contracts.Command.GetTrackArgs.Response> GetTrack(int trackId)
        {
            return Query<ObriNoService.Contracts.Command.GetTrackArgs, ObriNoService.Contracts.Command.GetTrackArgs.Response>(ObriNoService.Contracts.Command.GetTrackArgs.Command, new ObriNoService.Contracts.Command.GetTrackArgs { TrackId = trackId });
        }

        /// <summary>
        /// Records are requested by track only. No class or sub-class filter is applied on this
        /// side.
        /// </summary>
        public Task<GetTrackRecordsArgs.Response> GetTrackRecords(int trackId)
        {
            return Query<GetTrackRecordsArgs, GetTrackRecordsArgs.Response>(GetTrackRecordsArgs.Command, new GetTrackRecordsArgs { TrackId = trackId });
        }

        /// <summary>
        /// classId is stored as RaceClassId and setBy as SetBy. lapTime is the core model's
        /// TimeStamp rather than a TimeSpan, so a TimeSpan must be turned into a TimeStamp before
        /// this call. subClass and setBy are strings and are forwarded without any null check.
        /// </summary>
        public Task<AddTrackRecordArgs.Response> AddTrackRecord(int trackId, int classId, string subClass, DateTime whenSet,
            TimeStamp lapTime, string setBy)
        {
            return Query<AddTrackRecordArgs, AddTrackRecordArgs.Response>(AddTrackRecordArgs.Command, new AddTrackRecordArgs{ TrackId = trackId,RaceClassId = classId,SubClass = subClass,WhenSet = whenSet,LapTime = lapTime,SetBy = setBy});
        }

        /// <summary>
        /// The record is addressed by its own id, so its track, class and sub-class cannot be
        /// changed through this call. The competitorName parameter goes into SetBy, the same
        /// property AddTrackRecord fills from setBy.
        /// </summary>
        public Task<UpdateTrackRecordArgs.Response> UpdateTrackRecord(int trackRecordId, DateTime whenSet, TimeStamp lapTime, string competitorName)
        {
            return Query<UpdateTrackRecordArgs, UpdateTrackRecordArgs.Response>(UpdateTrackRecordArgs.Command, new UpdateTrackRecordArgs { TrackRecordId = trackRecordId, WhenSet = whenSet, LapTime = lapTime, SetBy = competitorName });
        }

        /// <summary>
        /// This deletes by track record id alone, with no track or class given alongside it.
        /// </summary>
        public Task<DeleteTrackRecordArgs.Response> DeleteTrackRecord(int trackRecordId)
        {
            return Query<DeleteTrackRecordArgs, DeleteTrackRecordArgs.Response>(DeleteTrackRecordArgs.Command, new DeleteTrackRecordArgs { TrackRecordId = trackRecordId});
        }

        /// <summary>
        /// The record is identified by session and race competitor, not by a track record id. The
        /// sessionId parameter feeds SessionId.
        /// </summary>
        public Task<AcceptTrackRecordArgs.Response> AcceptTrackRecord(int sessionId, int raceCompetitorId)
        {
            return Query<AcceptTrackRecordArgs, AcceptTrackRecordArgs.Response>(AcceptTrackRecordArgs.Command, new AcceptTrackRecordArgs { SessionId = sessionId, RaceCompetitorId = raceCompetitorId});
        }

        /// <summary>
        /// This takes the same session and race competitor pair as AcceptTrackRecord. The two calls
        /// address a record the same way and differ only in the arguments type and its Command.
        /// </summary>
        public Task<IgnoreTrackRecordArgs.Response> IgnoreTrackRecord(int sessionId, int raceCompetitorId)
        {
            return Query<IgnoreTrackRecordArgs, IgnoreTrackRecordArgs.Response>(IgnoreTrackRecordArgs.Command, new IgnoreTrackRecordArgs { SessionId = sessionId, RaceCompetitorId = raceCompetitorId});
        }

        /// <summary>
        /// archiveToDate is stored as ArchiveDate and classId as RaceClassId. matchSubClass travels
        /// as its own flag next to subClass, and this method does not combine them; how the flag
        /// affects subClass is decided by whatever reads the arguments.
        /// </summary>
        public Task<ArchiveTrackRecordsArgs.Response> ArchiveTrackRecords(int trackId, int classId, string subClass, bool matchSubClass, DateTime archiveToDate)
        {
            return Query<ArchiveTrackRecordsArgs, ArchiveTrackRecordsArgs.Response>(ArchiveTrackRecordsArgs.Command, new ArchiveTrackRecordsArgs
            {
                TrackId = trackId,
                RaceClassId = classId,
                SubClass = subClass,
                MatchSubClass = matchSubClass,
                ArchiveDate = archiveToDate
            });
        }

        /// <summary>
        /// Every filter can be absent: trackId, classId, from, to and maxRows are nullable, and
        /// subClass is a reference type, so each may be null and is forwarded as null. Example:
        /// GetBestLaptimes(5, null, null) sends TrackId = 5 with RaceClassId, SubClass, FromDate,
        /// ToDate and MaxRows all null.
        /// </summary>
        public Task<GetBestLaptimesArgs.Response> GetBestLaptimes(int? trackId, int? classId, string subClass, DateTime? from = null, DateTime? to = null, int? maxRows = null)
        {
            return Query<GetBestLaptimesArgs, GetBestLaptimesArgs.Response>(GetBestLaptimesArgs.Command, new GetBestLaptimesArgs
            {
                TrackId = trackId,
                RaceClassId = classId,
                SubClass =  subClass,
                FromDate = from,
                ToDate =  to,
                MaxRows = maxRows
            });
        }

        /// <summary>
        /// This takes no input. The empty initializer is the same as calling the default
        /// constructor.
        /// </summary>
        public Task<GetServiceItemsArgs.Response> GetServiceItems()
        {
            return Query<GetServiceItemsArgs, GetServiceItemsArgs.Response>(GetServiceItemsArgs.Command, new GetServiceItemsArgs { });
        }

        public Task<GetKartComponentsArgs.Response> GetKartComponents()
        {
            return Query<GetKartComponentsArgs, GetKartComponentsArgs.Response>(GetKartComponentsArgs.Command, new GetKartComponentsArgs { });
        }

        /// <summary>
        /// Here the arguments object is built with a constructor call rather than an empty
        /// initializer; both forms give the same default instance.
        /// </summary>
        public Task<GetKartMaintenanceSettingsArgs.Response> GetKartMaintenanceSettings()
        {
            return Query<GetKartMaintenanceSettingsArgs, GetKartMaintenanceSettingsArgs.Response>(GetKartMaintenanceSettingsArgs.Command, new GetKartMaintenanceSettingsArgs());
        }

        /// <summary>
        /// Only FuelLapsPerTank is sent, so this call cannot change any other maintenance setting.
        /// No range check is made here, so zero or a negative count goes out as given.
        /// </summary>
        public Task<UpdateKartMaintenanceSettingsArgs.Response> UpdateKartMaintenanceSettings(int fuelLapsPerTank)
        {
            return Query<UpdateKartMaintenanceSettingsArgs, UpdateKartMaintenanceSettingsArgs.Response>(UpdateKartMaintenanceSettingsArgs.Command, new UpdateKartMaintenanceSettingsArgs { FuelLapsPerTank = fuelLapsPerTank});
        }

        /// <summary>
        /// fromDate may be null while toDate is required, so the range can be left open only at its
        /// start.
        /// </summary>
        public Task<GetKartMaintenanceInfoArgs.Response> GetKartMaintenanceInfo(int kartId, DateTime? fromDate, DateTime toDate)
        {
            return Query<GetKartMaintenanceInfoArgs, GetKartMaintenanceInfoArgs.Response>(
                GetKartMaintenanceInfoArgs.Command, new GetKartMaintenanceInfoArgs
                {
                    KartId = kartId,
                    FromDate = fromDate,
                    ToDate = toDate
                }
            );
        }

        /// <summary>
        /// This asks for one kart's history by id with no date range, unlike
        /// GetKartMaintenanceInfo, which takes dates.
        /// </summary>
        public Task<GetKartMaintenanceHistoryArgs.Response> GetKartMaintenanceHistory(int kartId)
        {
            return Query<GetKartMaintenanceHistoryArgs, GetKartMaintenanceHistoryArgs.Response>(GetKartMaintenanceHistoryArgs.Command, new GetKartMaintenanceHistoryArgs { KartId = kartId });
        }

        /// <summary>
        /// servicedBy is free text forwarded as ServicedBy. A null or empty name is not rejected
        /// here.
        /// </summary>
        public Task<RecordKartServicingArgs.Response> RecordKartServicing(int kartId, int serviceItemId, string servicedBy)
        {
            return Query<RecordKartServicingArgs, RecordKartServicingArgs.Response>(
                RecordKartServicingArgs.Command, new RecordKartServicingArgs
                {
                    KartId = kartId,
                    ServiceItemId = serviceItemId,
                    ServicedBy = servicedBy
                });
        }

        /// <summary>
        /// This has the same shape as RecordKartServicing, but it carries a component id and fills
        /// ChangedBy instead of ServicedBy.
        /// </summary>
        public Task<RecordKartComponentReplacementArgs.Response> RecordKartComponentReplacement(int kartId, int kartComponentId, string changedBy)
        {
            return Query<RecordKartComponentReplacementArgs, RecordKartComponentReplacementArgs.Response>(
                RecordKartComponentReplacementArgs.Command,
                new RecordKartComponentReplacementArgs
                {
                    KartId = kartId,
                    KartComponentId = kartComponentId,
                    ChangedBy = changedBy
                });
        }

        /// <summary>
        /// Only the kart and the person are sent, with no lap count, so the FuelLapsPerTank setting
        /// plays no part in this call on the client side.
        /// </summary>
        public Task<RecordKartRefueledArgs.Response> RecordKartRefueled(int kartId, string refueledBy)
        {
            return Query<RecordKartRefueledArgs, RecordKartRefueledArgs.Response>(RecordKartRefueledArgs.Command,
                new RecordKartRefueledArgs
                {
                    KartId = kartId,
                    RefueledBy = refueledBy
                });
        }

        /// <summary>
        /// This is tied to no kart or track; checkedBy is the only value sent.
        /// </summary>
        public Task<RecordCircuitSafetyCheckArgs.Response> RecordCircuitSafetyCheck(string checkedBy)
        {
            return Query<RecordCircuitSafetyCheckArgs, RecordCircuitSafetyCheckArgs.Response>(
                RecordCircuitSafetyCheckArgs.Command, new RecordCircuitSafetyCheckArgs
                {
                    CheckedBy = checkedBy
                });
        }

        /// <summary>
        /// The arguments object is constructed with no fields set, so the call has no input to
        /// vary.
        /// </summary>
        public Task<GetLatestCircuitSafetyCheckArgs.Response> GetLatestCircuitSafetyCheck()
        {
            return Query<GetLatestCircuitSafetyCheckArgs, GetLatestCircuitSafetyCheckArgs.Response>(
                GetLatestCircuitSafetyCheckArgs.Command,
                new GetLatestCircuitSafetyCheckArgs());
        }


        /// <summary>
        /// None of the ten parameters is optional, so each update call supplies a value for every
        /// track property listed here. code, name and length land in TrackCode, TrackName and
        /// TrackLength. minLaptime is a nullable TimeStamp, and circuitMap and flagPoints are
        /// reference types, so those three may be null.
        /// </summary>
        public Task<UpdateTrackArgs.Response> UpdateTrack(int trackId, string code, string name, int length, string gridType, bool shortcutOnFirstLap, bool startLineAfterLoop, TimeStamp? minLaptime, string circuitMap, TrackFlagPointInfo[] flagPoints)
        {
            return Query<UpdateTrackArgs, UpdateTrackArgs.Response>(UpdateTrackArgs.Command, new UpdateTrackArgs
            {
                TrackId = trackId,
                TrackCode = code,
                TrackName = name,
                TrackLength = length,
                GridType = gridType,
                ShortcutOnFirstLap = shortcutOnFirstLap,
                StartLineAfterLoop =  startLineAfterLoop,
                MinimumLaptime =  minLaptime,
                CircuitMap =  circuitMap,
                FlagPoints =  flagPoints
            });
        }

        /// <summary>
        /// This takes the same fields as UpdateTrack without the track id; trackName lands in
        /// TrackName.
        /// </summary>
        public Task<AddTrackArgs.Response> AddTrack(string code, string trackName, int length, string gridType,
            bool shortcutOnFirstLap, bool startLineAfterLoop, TimeStamp? minLaptime, string circuitMap,
            TrackFlagPointInfo[] flagPoints)
        {
            return
                Query<AddTrackArgs, AddTrackArgs.Response>(AddTrackArgs.Command, new AddTrackArgs
                {
                    TrackCode = code,
                    TrackName = trackName,
                    TrackLength = length,
                    GridType = gridType,
                    ShortcutOnFirstLap = shortcutOnFirstLap,
                    StartLineAfterLoop = startLineAfterLoop,
                    MinimumLaptime = minLaptime,
                    CircuitMap = circuitMap,
                    FlagPoints = flagPoints
                });
        }

        /// <summary>
        /// This fetches one promoter by id; no cached path is used, unlike GetTracks.
        /// </summary>
        public Task<GetPromoterArgs.Response> GetPromoter(int promoterId)
        {
            return Query<GetPromoterArgs, GetPromoterArgs.Response>(GetPromoterArgs.Command, new GetPromoterArgs { PromoterId = promoterId });
        }

        /// <summary>
        /// Many neighbouring parameters share a type, especially the bool ones, so a call that
        /// swaps two of them still compiles and silently sends wrong settings. Named arguments at
        /// the call site guard against that.
        /// </summary>
        public Task<AddPromoterArgs.Response> AddPromoter(
            string name, 
            string websiteUrl, 
            string email, 
            string phoneNumber, 
            string imageUrl, 
            double? reportHeaderHeight,
            string liveTimingUrl,
            int? resultSiteId,
            string resultSiteUrl,
            string resultApiToken,
            ObriNo.Core.Enums.EventSource importSource,
            string importUrl,
            string importToken,
            string importKey,
            int searchStartOffset,
            int searchEndOffset,
            bool firstHeatInEntryOrder,
            ObriNo.Core.Enums.ClassificationOption classificationOption,
            int classificationOptionLaps,
            double classificationOptionPercentage,
            bool autoConfirmResults,
            bool isDefault,
            ObriNo.Core.Enums.KartAssignmentType kartAssignment,
            ObriNo.Core.Enums.NumberDisplayMode numberDisplayMode,
            ObriNo.Core.Enums.ApplyPenaltiesIn penaltyApplicationOrder,
            bool raceNumbersForQualifying,
            string reportFooterImage,
            ObriNo.Core.Enums.GridReportFormat defaultGridReportFormat,
            string publicResultUrlRoot,
            int numberOfRecordsToPrint,
            PlacePenaltyModeInfo placePenaltyMode,
            bool disableReportScaling,
            bool autoHoldResults,
            bool showNationality,
            string[] selectedResources,
            bool lateEntriesOnBackOfGrid,
            string competitorResultReportText,
            string competitorResultReportImage,
            ObriNo.Core.Enums.PaperSize paperSize,
            bool publishScheduledStartTimes,
            double qualifyingSessionPercentageThreshold,
            bool publishNotifications,
            bool publishSessionRunningTime,
            bool includeDnfInReverseGrid,
            bool includeDnsInReverseGrid,
            bool includeDsqInReverseGrid)
        {
            // Several properties are named differently from their parameters. websiteUrl goes to
            // WebsiteAddress, liveTimingUrl to LiveTimingAddress, reportFooterImage to
            // FooterImageUrl and importSource to EventSource. raceNumbersForQualifying goes to
            // RaceNumebrsForQual, autoHoldResults to AutoHoldResult, and each
            // include…InReverseGrid flag to the plural …InReverseGrids property. The initializer
            // order differs from the parameter order, so match by name when adding a setting.
            return
                Query<AddPromoterArgs, AddPromoterArgs.Response>(AddPromoterArgs.Command, new AddPromoterArgs
                {
                    Name = name,
                    IsDefault = isDefault,
                    WebsiteAddress = websiteUrl,
                    Email = email,
                    PhoneNumber = phoneNumber,
                    ImageUrl = imageUrl,
                    FooterImageUrl = reportFooterImage,
                    ReportHeaderHeight = reportHeaderHeight,
                    LiveTimingAddress = liveTimingUrl,
                    ResultSiteId = resultSiteId,
                    ResultSiteUrl = resultSiteUrl,
                    ResultApiToken = resultApiToken,
                    PublicResultUrlRoot =  publicResultUrlRoot,
                    EventSource =  importSource,
                    ImportUrl =  importUrl,
                    ImportToken = importToken,
                    ImportKey = importKey,
                    SearchStartOffset = searchStartOffset,
                    SearchEndOffset = searchEndOffset,
                    FirstHeatInEntryOrder = firstHeatInEntryOrder,
                    ClassificationOption =  classificationOption,
                    ClassificationLaps = classificationOptionLaps,
                    ClassificationPercentage = classificationOptionPercentage,
                    AutoConfirmResults = autoConfirmResults,
                    KartAssignmentType =  kartAssignment,
                    NumberDisplayMode =  numberDisplayMode,
                    PenaltyApplicationOrder = penaltyApplicationOrder,
                    RaceNumebrsForQual = raceNumbersForQualifying,
                    DefaultGridReportFormat = defaultGridReportFormat,
                    NumberOfRecordsToPrint =  numberOfRecordsToPrint,
                    PlacePenaltyMode =  placePenaltyMode,
                    DisableReportScaling = disableReportScaling,
                    AutoHoldResult = autoHoldResults,
                    ShowNationality = showNationality,
                    SelectedResources = selectedResources,
                    LateEntriesOnBackOfGrid = lateEntriesOnBackOfGrid,
                    CompetitorResultReportText = competitorResultReportText,
                    CompetitorResultReportImage =  competitorResultReportImage,
                    PaperSize =  paperSize,
                    PublishScheduledStartTimes =  publishScheduledStartTimes,
                    QualifyingSessionPercentageThreshold =  qualifyingSessionPercentageThreshold,
                    PublishNotifications = publishNotifications,
                    PublishSessionRunningTime = publishSessionRunningTime,
                    IncludeDnfInReverseGrids = includeDnfInReverseGrid,
                    IncludeDnsInReverseGrids = includeDnsInReverseGrid,
                    IncludeDsqInReverseGrids = includeDsqInReverseGrid
                });
        }

        /// <summary>
        /// This takes the same settings as AddPromoter, in the same order, with the promoter id in
        /// front. eventSource here plays the part of importSource there, and the same positional
        /// risk applies to the run of bool parameters.
        /// </summary>
        public Task<UpdatePromoterArgs.Response> UpdatePromoter(int id, 
            string name, 
            string websiteUrl, 
            string email, 
            string phoneNumber, 
            string imageUrl,
            double? reportHeaderHeight,
            string liveTimingUrl, 
            int? resultSiteId,
            string resultSiteUrl, 
            string resultApiToken, 
            ObriNo.Core.Enums.EventSource eventSource,
            string importUrl,
            string importToken,
            string importKey,
            int searchStartOffset,
            int searchEndOffset,
            bool firstHeatInEntryOrder,
            ObriNo.Core.Enums.ClassificationOption classificationOption,
            int classificationOptionLaps,
            double classificationOptionPercentage,
            bool autoConfirmResults,
            bool isDefault,
            ObriNo.Core.Enums.KartAssignmentType kartAssignment,
            ObriNo.Core.Enums.NumberDisplayMode numberDisplayMode,
            ObriNo.Core.Enums.ApplyPenaltiesIn penaltyApplicationOrder,
            bool raceNumbersForQualifying,
            string reportFooterImage,
            ObriNo.Core.Enums.GridReportFormat defaultGridReportFormat,
            string publicResultUrlRoot,
            int numberOfRecordsToPrint,
            PlacePenaltyModeInfo placePenaltyMode,
            bool disableReportScaling,
            bool autoHoldResults,
            bool showNationality,
            string[] selectedResources,
            bool lateEntriesOnBackOfGrid,
            string competitorResultReportText,
            string competitorResultReportImage,
            ObriNo.Core.Enums.PaperSize paperSize,
            bool publishScheduledStartTimes,
            double qualifyingSessionPercentageThreshold,
            bool publishNotifications,
            bool publishSessionRunningTime,
            bool includeDnfInReverseGrid,
            bool includeDnsInReverseGrid,
            bool includeDsqInReverseGrid)
        {
            // id is stored as PromoterId. The other mappings match AddPromoter's, except that
            // raceNumbersForQualifying lands in RaceNumbersForQualifying, which is spelled
            // differently from the AddPromoterArgs property. A new setting must therefore be added
            // to both initializers, each under its own contract's property name.
            return
                Query<UpdatePromoterArgs, UpdatePromoterArgs.Response>(UpdatePromoterArgs.Command, new UpdatePromoterArgs
                {
                    PromoterId = id,
                    Name = name,
                    IsDefault = isDefault,
                    WebsiteAddress = websiteUrl,
                    Email = email,
                    PhoneNumber = phoneNumber,
                    ImageUrl = imageUrl,
                    FooterImageUrl = reportFooterImage,
                    ReportHeaderHeight = reportHeaderHeight,
                    LiveTimingAddress = liveTimingUrl,
                    ResultSiteId = resultSiteId,
                    ResultSiteUrl = resultSiteUrl,
                    ResultApiToken = resultApiToken,
                    PublicResultUrlRoot =  publicResultUrlRoot,
                    EventSource =  eventSource,
                    ImportUrl =  importUrl,
                    ImportToken = importToken,
                    ImportKey = importKey,
                    SearchStartOffset = searchStartOffset,
                    SearchEndOffset = searchEndOffset,
                    FirstHeatInEntryOrder = firstHeatInEntryOrder,
                    ClassificationOption =  classificationOption,
                    ClassificationLaps = classificationOptionLaps,
                    ClassificationPercentage = classificationOptionPercentage,
                    KartAssignmentType =  kartAssignment,
                    NumberDisplayMode =  numberDisplayMode,
                    PenaltyApplicationOrder =  penaltyApplicationOrder,
                    RaceNumbersForQualifying =  raceNumbersForQualifying,
                    DefaultGridReportFormat =  defaultGridReportFormat,
                    NumberOfRecordsToPrint =  numberOfRecordsToPrint,
                    PlacePenaltyMode =  placePenaltyMode,
                    DisableReportScaling = disableReportScaling,
                    AutoHoldResult = autoHoldResults,
                    AutoConfirmResults = autoConfirmResults,
                    ShowNationality = showNationality,
                    SelectedResources = selectedResources,
                    LateEntriesOnBackOfGrid = lateEntriesOnBackOfGrid,
                    CompetitorResultReportText = competitorResultReportText,
                    CompetitorResultReportImage = competitorResultReportImage,
                    PaperSize = paperSize,
                    PublishScheduledStartTimes =  publishScheduledStartTimes,
                    PublishNotifications =  publishNotifications,
                    QualifyingSessionPercentageThreshold = qualifyingSessionPercentageThreshold,
                    PublishSessionRunningTime = publishSessionRunningTime,
                    IncludeDnfInReverseGrids = includeDnfInReverseGrid,
                    IncludeDnsInReverseGrids = includeDnsInReverseGrid,
                    IncludeDsqInReverseGrids = includeDsqInReverseGrid
                });
        }

        /// <summary>
        /// Officials are sent as one array for one promoter, separately from UpdatePromoter, whose
        /// parameters include no officials.
        /// </summary>
        public Task<UpdatePromoterOfficialsArgs.Response> UpdatePromoterOfficials(int promoterId, OfficialInfo[] officials)
        {
            // The array is forwarded with no null or empty check on this side.
            return Query<UpdatePromoterOfficialsArgs, UpdatePromoterOfficialsArgs.Response>(
                UpdatePromoterOfficialsArgs.Command, new UpdatePromoterOfficialsArgs { PromoterId = promoterId, Officials = officials});
        }
    }
}
