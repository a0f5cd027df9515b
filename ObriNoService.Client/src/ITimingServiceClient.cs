/*
 * Declares the contract a client uses to connect to the service and drive it during a race
 * meeting: connection control, pushed notification streams and several hundred asynchronous
 * commands over events, sessions, competitors, karts, transponders, laps, results and
 * championships. A caller connects with ConnectToLocal, ConnectTo or Reconnect, subscribes to the
 * IObservable properties to receive changes, and issues commands whose results arrive as the
 * nested Response type of a matching Args class. Further operations are grouped behind the
 * sub-area properties. The contract extends IDisposable, so whoever holds an implementation is
 * responsible for disposing it.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Export;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Contracts.Notification;
using System;
using System.Threading.Tasks;

namespace ObriNoService.Client
{
    /// <summary>
    /// Extending IDisposable puts disposal on every implementation and makes the holder of a
    /// client, not its subscribers, responsible for calling Dispose once the client is no longer
    /// needed.
    /// </summary>
    public interface ITimingServiceClient : IDisposable
    {
        /// <summary>
        /// Read-only flag that distinguishes a client bound through ConnectToLocal from one bound
        /// to a remote address; the interface only exposes it and gives no way to set it.
        /// </summary>
        bool IsLocal { get; }
        /// <summary>
        /// Read-only address of the server the client is bound to, exposed alongside IsLocal;
        /// ConnectTo takes its target as a plain string, so this property is the place to read the
        /// current target back.
        /// </summary>
        string ServerAddress { get; }

        /// <summary>
        /// From here to Incidents, each property exposes a separate interface that groups another
        /// area of operations, so callers reach those commands through the property instead of
        /// through members declared here.
        /// </summary>
        IDriverNotification DriverNotification { get; }
        IReports Reports { get; }
        IImport Import { get; }
        IDecoder Decoder { get; }
        IMaintenance Maintenance { get; }
        ITools Tools { get; }
        IAnalysis Analysis { get; }
        ITv Tv { get; }
        ISetup Setup { get; }
        ITemplates Templates { get; }
        ISessionGrids SessionGrids { get; }
        IIncidents Incidents { get; }

        /// <summary>
        /// Stream of plain bool values for connection changes; it carries no address or reason, so
        /// a subscriber that needs to know which server it is talking to must read IsLocal or
        /// ServerAddress itself.
        /// </summary>
        IObservable<bool> ConnectionStateChanged { get; }

        /// <summary>
        /// Each property from here to ResultUploadStatus is a push stream typed by its own
        /// notification class, so a subscriber receives the payload object directly and needs no
        /// command call to learn that something changed.
        /// </summary>
        IObservable<ActiveSessionChanged> SessionChanged { get; }
        IObservable<MayHaveMissedLaps> MayHaveMissedLaps { get; }
        IObservable<RemainingDurationChanged> RemainingDurationChanged { get; }
        IObservable<NextSessionCountdownChanged> NextSessionCountdownChanged { get; }
        IObservable<SessionTimeChanged> SessionTimeChanged { get; }
        IObservable<TimingStateChanged> TimingStateChanged { get; }
        IObservable<SessionTimerPaused> SessionTimerPaused { get; }
        IObservable<SessionTimerResumed> SessionTimerResumed { get; }
        IObservable<SessionStateChanged> SessionStateChanged { get; }
        IObservable<SessionWarning> SessionWarning { get; }
        IObservable<SessionEventAdded> SessionEventAdded { get; }
        IObservable<SessionEventUpdated> SessionEventUpdated { get; }
        IObservable<SessionResultChanged> SessionResultChanged { get; }
        /// <summary>
        /// PassingAdded carries one PassingAdded payload, while the next stream but one carries a
        /// PassingsUpdated payload, so additions and updates of passings arrive on two separate
        /// streams.
        /// </summary>
        IObservable<PassingAdded> PassingAdded { get; }
        IObservable<AuxInputAdded> AuxInputAdded { get; }
        /// <summary>
        /// The property is named PassingUpdated but its payload type is PassingsUpdated; when
        /// searching for subscribers, search by the payload type as well as by the property name.
        /// </summary>
        IObservable<PassingsUpdated> PassingUpdated { get; }
        IObservable<LapsChanged> LapsChanged { get; }
        IObservable<FirstContactReceived> FirstContactReceived { get; }
        IObservable<CompetitorAdded> CompetitorAdded { get; }
        IObservable<CompetitorUpdated> CompetitorUpdated { get; }
        IObservable<CompetitorDeleted> CompetitorDeleted { get; }
        IObservable<CompetitorMerged> CompetitorMerged { get; }
        IObservable<ChampionshipChanged> ChampionshipChanged { get; }
        IObservable<CompetitorGroupsChanged> CompetitorGroupsChanged { get; }
        IObservable<KartAssigned> KartAssigned { get; }
        IObservable<TxMappedKartAssigned> TxMappedKartAssigned { get; }
        /// <summary>
        /// The property is named LoopStateChanged while its payload type is LoopStatusChanged, so
        /// both names have to be searched when tracing this notification.
        /// </summary>
        IObservable<LoopStatusChanged> LoopStateChanged { get; }
        IObservable<EventAdded> EventAdded { get; }
        IObservable<EventUpdated> EventUpdated { get; }
        IObservable<EventDeleted> EventDeleted { get; }
        IObservable<SessionAdded> SessionAdded { get; }
        IObservable<SessionUpdated> SessionUpdated { get; }
        IObservable<SessionPrinted> SessionPrinted { get; }
        IObservable<EventSessionsUpdated> EventSessionsUpdated { get; }
        IObservable<EventCompetitorsUpdated> EventCompetitorsUpdated { get; }
        IObservable<SessionDeleted> SessionDeleted { get; }
        IObservable<MergeDeleted> MergeDeleted { get; }
        IObservable<MergeAdded> MergeAdded { get; }
        IObservable<MergeUpdated> MergeUpdated { get; }
        IObservable<SessionDurationChanged> SessionDurationChanged { get; }
        IObservable<SessionTimingConfigurationChanged> SessionTimingConfigurationChanged { get; }
        IObservable<SessionGridChanged> SessionGridChanged { get; }
        IObservable<KartUpdated> KartUpdated { get; }
        IObservable<KartAdded> KartAdded { get; }
        IObservable<TrackUpdated> TrackUpdated { get; }
        IObservable<TrackAdded> TrackAdded { get; }
        IObservable<TrackRecordAdded> TrackRecordAdded { get; }
        IObservable<TrackRecordUpdated> TrackRecordUpdated { get; }
        IObservable<TrackRecordDeleted> TrackRecordDeleted { get; }
        IObservable<PromoterAdded> PromoterAdded { get; }
        IObservable<PromoterUpdated> PromoterUpdated { get; }
        IObservable<RaceClassAdded> RaceClassAdded { get; }
        IObservable<RaceClassUpdated> RaceClassUpdated { get; }
        IObservable<ArriveAndDriveRegReceived> ArriveAndDriveRegReceived { get; }
        IObservable<ArriveAndDriveSettingsChanged> ArriveAndDriveSettingsChanged { get; }
        IObservable<EventCompetitorQueueChanged> EventCompetitorQueueChanged { get; }
        IObservable<PrinterAdded> PrinterAdded { get; }
        IObservable<PrinterUpdated> PrinterUpdated { get; }
        IObservable<PrinterDeleted> PrinterDeleted { get; }
        IObservable<PointSchemeAdded> PointSchemeAdded { get; }
        IObservable<PointSchemeUpdated> PointSchemeUpdated { get; }
        /// <summary>
        /// Errors are surfaced as a stream of Exception values, separate from the typed
        /// notification streams and from the Response objects returned by commands.
        /// </summary>
        IObservable<Exception> Error { get; }
        IObservable<ConfirmedResultChanged> ConfirmedResultChanged { get; }
        IObservable<MergeResultChanged> MergeResultChanged { get; }
        IObservable<TyresRegistered> TyresRegistered { get; }
        IObservable<KartComponentChanged> KartComponentChanged { get; }
        IObservable<KartItemServiced> KartItemServiced { get; }
        IObservable<KartSafetyChecked> KartSafetyChecked { get; }
        IObservable<KartReportAdded> KartReportAdded { get; }
        IObservable<CircuitSafetyChecksComplete> CircuitSafetyChecksComplete { get; }
        IObservable<TransponderUpdated> TransponderUpdated { get; }
        IObservable<TransponderMapUpdated> TransponderMapUpdated { get; }
        IObservable<DisplayStateChanged> DisplayStateChanged { get; }
        IObservable<EflagSettingsChanged> EflagSettingsChanged { get; }
        IObservable<ChampionshipUpdated> ChampionshipUpdated { get; }
        IObservable<ChampionshipAdded> ChampionshipAdded { get; }
        IObservable<CompetitorAddedToHeats> CompetitorAddedToHeats { get; }
        IObservable<SessionWeatherChanged> SessionWeatherChanged { get; }
        IObservable<PenaltySchemeAdded> PenaltySchemeAdded { get; }
        IObservable<PenaltySchemeUpdated> PenaltySchemeUpdated { get; }
        IObservable<ReportImageAdded> ReportImageAdded { get; }
        IObservable<LeaderboardUpdated> LeaderboardUpdated { get; }
        IObservable<TimingSettingChanged> TimingSettingChanged { get; }
        IObservable<EventNumbercolourOverridesChanged> EventNumbercolourOverridesChanged { get; }
        IObservable<TeamDriversChanged> TeamDriversChanged { get; }
        IObservable<SafetyLightsChanged> SafetyLightsChanged { get; }
        IObservable<SafetyLightChanged> SafetyLightChanged { get; }
        IObservable<BreakAdded> BreakAdded { get; }
        IObservable<BreakUpdated> BreakUpdated { get; }
        IObservable<BreakDeleted> BreakDeleted { get; }
        IObservable<DatabaseRestored> DatabaseRestored { get; }
        IObservable<ExternalEventsChanged> ExternalEventsChanged { get; }
        IObservable<EventTemplateAdded> EventTemplateAdded { get; }
        IObservable<EventTemplateUpdated> EventTemplateUpdated { get; }
        IObservable<EventTemplateDeleted> EventTemplateDeleted { get; }
        /// <summary>
        /// Last of the notification streams; its payload type, ResultUploadStatus, has no Added,
        /// Updated or Changed suffix, unlike most of the streams above.
        /// </summary>
        IObservable<ResultUploadStatus> ResultUploadStatus { get; }

        /// <summary>
        /// The three connection methods, unlike every command below them, return a bare
        /// Task&lt;bool&gt; rather than an Args Response.
        /// </summary>
        Task<bool> ConnectToLocal();
        /// <summary>
        /// The address is a plain string and the timeout an int defaulting to 15000, so a caller
        /// that omits the second argument gets that value; pass it explicitly when a different wait
        /// is needed.
        /// </summary>
        Task<bool> ConnectTo(string remoteAddress, int timeout = 15000);
        /// <summary>
        /// Takes no address, so the target it reconnects to is not chosen by the caller through
        /// this method.
        /// </summary>
        Task<bool> Reconnect();

        /// <summary>
        /// From here to the end, every command returns a Task of the nested Response type of its
        /// own Args class; DiscardPhotocellPassing and GetRemainingSessions are the ones whose Args
        /// class name differs from the method name.
        /// </summary>
        Task<GetServerVersionArgs.Response> GetServerVersion();
        /// <summary>
        /// Takes both the event id and the session id, so a caller must already know which event a
        /// session belongs to before switching to it.
        /// </summary>
        Task<ChangeSessionArgs.Response> ChangeSession(int eventId, int sessionId);
        /// <summary>
        /// EndTimingForEvent and CompleteEvent share the same two parameters, including
        /// forceStopDecoder, which the caller must pass explicitly because neither method gives it
        /// a default.
        /// </summary>
        Task<EndTimingForEventArgs.Response> EndTimingForEvent(int eventId, bool forceStopDecoder);
        Task<CompleteEventArgs.Response> CompleteEvent(int eventId, bool forceStopDecoder);
        Task<StartSessionArgs.Response> StartSession(int sessionId);
        /// <summary>
        /// The resetClock flag is required, so every caller of a false start must decide explicitly
        /// whether the clock is reset.
        /// </summary>
        Task<FalseStartSessionArgs.Response> FalseStartSession(int sessionId, bool resetClock);
        Task<EndSessionArgs.Response> EndSession(int sessionId);
        Task<RedFlagArgs.Response> RedFlag(int sessionId);
        /// <summary>
        /// The lap number is the lap to roll back to, not a count of laps to remove, and the
        /// RollbackModeInfo argument has no default.
        /// </summary>
        Task<RollbackToLapArgs.Response> RollbackToLap(int sessionId, int lapNumberToRollBackTo, RollbackModeInfo mode);
        /// <summary>
        /// raceTime is optional and defaults to null; a caller can pause without supplying a time.
        /// </summary>
        Task<PauseTimerArgs.Response> PauseTimer(int sessionId, TimeSpan? raceTime = null);
        Task<ResumeTimerArgs.Response> ResumeTimer(int sessionId);
        Task<ResynchronizeArgs.Response> Resynchronize();
        Task<RemainingSessionsArgs.Response> GetRemainingSessions(int eventId);
        /// <summary>
        /// Both date bounds are optional and default to null, unlike FindSessions below, whose from
        /// and to are required DateTime values.
        /// </summary>
        Task<FindEventsArgs.Response> FindEvents(DateTime? fromDate = null, DateTime? toDate = null);
        Task<FindEventArgs.Response> FindEvent(int eventId);
        Task<GetEventDatesArgs.Response> GetEventDates();
        Task<GetEventSettingsArgs.Response> GetEventSettings(int eventId);
        Task<GetEventChampionshipsArgs.Response> GetEventChampionships(int eventId);
        Task<GetCurrentEventArgs.Response> GetCurrentEvent();
        Task<FindSessionsArgs.Response> FindSessions(DateTime from, DateTime to);
        /// <summary>
        /// forceReload defaults to false here, as forceRefresh does in GetTransponders, while
        /// GetPrinters and GetCountries take the same kind of flag with no default.
        /// </summary>
        Task<GetTracksArgs.Response> GetTracks(bool forceReload = false);
        Task<GetTrackArgs.Response> GetTrack(int trackId);
        Task<GetTrackRecordsArgs.Response> GetTrackRecords(int id);
        /// <summary>
        /// AddTrackRecord names the holder setBy and also takes class and subclass, whereas
        /// UpdateTrackRecord takes only the record id, date, time and competitorName; class and
        /// subclass cannot be changed through the update call.
        /// </summary>
        Task<AddTrackRecordArgs.Response> AddTrackRecord(int trackId, int classId, string subClass, DateTime whenSet, TimeStamp lapTime, string setBy);
        Task<UpdateTrackRecordArgs.Response> UpdateTrackRecord(int trackRecordId, DateTime whenSet, TimeStamp lapTime, string competitorName);
        Task<DeleteTrackRecordArgs.Response> DeleteTrackRecord(int trackRecordId);
        /// <summary>
        /// AcceptTrackRecord and IgnoreTrackRecord identify the candidate by session id and race
        /// competitor id, not by a track record id.
        /// </summary>
        Task<AcceptTrackRecordArgs.Response> AcceptTrackRecord(int sessionId, int raceCompetitorId);
        Task<IgnoreTrackRecordArgs.Response> IgnoreTrackRecord(int sessionId, int raceCompetitorId);
        /// <summary>
        /// matchSubClass is a separate flag from subClass, so a caller archives with a given
        /// subClass string and still chooses explicitly whether it is matched.
        /// </summary>
        Task<ArchiveTrackRecordsArgs.Response> ArchiveTrackRecords(int trackId, int classId, string subClass, bool matchSubClass, DateTime archiveToDate);
        /// <summary>
        /// Track and class are nullable but have no default, so they must be passed, even as null;
        /// the date range and maxRows are optional and default to null.
        /// </summary>
        Task<GetBestLaptimesArgs.Response> GetBestLaptimes(int? trackId, int? classId, string subClass, DateTime? from = null, DateTime? to = null, int? maxRows = null);
        Task<GetPromotersArgs.Response> GetPromoters();
        /// <summary>
        /// championshipId is a nullable int with no default and must always be supplied, while
        /// sessionId and showAllCompetitors may be omitted.
        /// </summary>
        Task<GetEventCompetitorsArgs.Response> GetEventCompetitors(int eventId, int? championshipId, int? sessionId = null, bool? showAllCompetitors = null);
        Task<GetEventCompetitorInfoArgs.Response> GetEventCompetitorInfo(int eventId);
        Task<GetEventSessionsArgs.Response> GetEventSessions(int eventId);
        Task<GetEventSessionListArgs.Response> GetEventSessionList(int eventId);
        Task<GetSessionCompetitorsArgs.Response> GetSessionCompetitors(int sessionId);
        Task<GetNextRaceGridArgs.Response> GetNextRaceGrid(int? eventId = null);
        Task<GetSessionArgs.Response> GetSession(int sessionId);
        Task<GetSessionEventsArgs.Response> GetSessionEvents(int sessionId);
        /// <summary>
        /// Takes an array of ClassFilterInfo and a required forceRecalculate flag; neither has a
        /// default.
        /// </summary>
        Task<GetSessionResultArgs.Response> GetSessionResult(int sessionId, ClassFilterInfo[] classFilter, bool forceRecalculate);
        Task<GetMergeArgs.Response> GetMerge(int mergeId);
        Task<GetPreviousResultArgs.Response> GetPreviousResult(int? eventId = null);
        Task<GetCompetitorArgs.Response> GetCompetitor(int eventCompetitorId);
        Task<GetRaceCompetitorArgs.Response> GetRaceCompetitor(int raceCompetitorId);
        Task<GetRaceClassesArgs.Response> GetRaceClasses(bool includeArchived = false);
        Task<GetChampionshipsArgs.Response> GetChampionships(bool includeArchived = false);
        Task<GetRaceClassArgs.Response> GetRaceClass(int raceClassId);
        /// <summary>
        /// Only eventId, raceClassId and name are required; every other argument is optional, so
        /// long argument lists should be passed by name. nationality defaults to an empty string
        /// while the other optional strings default to null, and the three spellings
        /// eligableForBonusPoints, thirdPartyId and licenseNumber must be used exactly as declared.
        /// </summary>
        Task<AddCompetitorArgs.Response> AddCompetitor(int eventId, int raceClassId, string name, int? eventCompetitorId = null, int? sessionId = null, int? kartId = null, string number = null, string subClass = null, int? personalTx = null, int? hireTx = null, int? competitorId = null, bool? isNovice = null, string teamName = null, string chassis = null, string engine = null, bool? isMember = null, bool? isLateEntry = null, short? regOrder = null, int? groupId = null, string licenseNumber = null, string externalId = null, bool? isRacing = null, DateTime? membershipStartDate = null, string[] teamDrivers = null, bool? ineligibleForChampPoints = null, bool? ineligibleForHeatPoints = null, string nationality = "", AdditionalTransponderInfo[] additionalTransponders = null, string resultsNickname = null, bool? hideOnResults = null, bool? eligableForBonusPoints = null, string thirdPartyId = null);
        /// <summary>
        /// Shares most of AddCompetitor's optional tail but in a different order (isRacing sits
        /// earlier here) and takes raceCompetitorId instead of sessionId, kartId and competitorId,
        /// so positional calls copied from AddCompetitor will not line up; use named arguments.
        /// </summary>
        Task<UpdateCompetitorArgs.Response> UpdateCompetitor(int eventId, int eventCompetitorId, string newName, int? raceCompetitorId = null, string newNumber = null, string newSubClass = null, int? newPersonalTx = null, int? newHireTx = null, bool? isRacing = null, bool? isNovice = null, string teamName = null, string chassis = null, string engine = null, bool? isMember = null, bool? isLateEntry = null, short? regOrder = null, int? groupId = null, string licenseNumber = null, string externalId = null, DateTime? membershipStartDate = null, string[] teamDrivers = null, bool? ineligibleForChampPoints = null, bool? ineligibleForHeatPoints = null, string nationality = "", AdditionalTransponderInfo[] additionalTransponders = null, string resultsNickname = null, bool? hideOnResults = null, bool? eligableForBonusPoints = null, string thirdPartyId = null);
        Task<DeleteCompetitorArgs.Response> DeleteCompetitor(int competitorId);
        Task<UpdateQualificationArgs.Response> UpdateQualification(int raceCompetitorId, string qualification);
        /// <summary>
        /// AddCompetitorsToSession takes event competitor ids, while most per-session commands
        /// below identify a competitor by race competitor id; the two kinds of id are both int and
        /// are not interchangeable by type.
        /// </summary>
        Task<AddCompetitorsToSessionArgs.Response> AddCompetitorsToSession(int eventId, int sessionId, int[] eventCompetitorIds);
        Task<CopyCompetitorsFromSessionArgs.Response> CopyCompetitorsFromSession(int eventId, int sourceSessionId, int targetSessionId);
        /// <summary>
        /// unassignExistingPassings is required; UnassignKart below has its own required
        /// unassignLaps flag.
        /// </summary>
        Task<AssignKartArgs.Response> AssignKart(int sessionId, int raceCompetitorId, int kartId, bool unassignExistingPassings);
        /// <summary>
        /// Identifies the kart by a string kartNumber, the same key UpdateTransponderMap uses,
        /// rather than by the int kartId that AssignKart takes.
        /// </summary>
        Task<AssignKartFromTxMapArgs.Response> AssignKartFromTxMap(int sessionId, int raceCompetitorId, string kartNumber);
        /// <summary>
        /// Takes an eventCompetitorId, while UnassignTransponder takes a raceCompetitorId; callers
        /// removing a transponder assigned here need the other kind of id.
        /// </summary>
        Task<AssignTransponderArgs.Response> AssignTransponder(int sessionId, int eventCompetitorId, int tx, bool useForRestOfevent);
        /// <summary>
        /// Aux input ids, like lap passing ids below, are long while competitor, session and event
        /// ids are int.
        /// </summary>
        Task<AssignPhotocellPassingArgs.Response> AssignPhotocellPassing(int sessionId, long auxInputId, int raceCompetitorId);
        Task<PhotocellPassingArgs.Response> DiscardPhotocellPassing(int sessionId, long auxInputId);
        Task<UnassignTransponderArgs.Response> UnassignTransponder(int sessionId, int raceCompetitorId, int transponderNumber);
        Task<UnassignKartArgs.Response> UnassignKart(int sessionId, int raceCompetitorId, bool unassignLaps);
        /// <summary>
        /// IgnoreTransponder and IgnoreKart are keyed by session, so each call applies to the given
        /// session id.
        /// </summary>
        Task<IgnoreTransponderArgs.Response> IgnoreTransponder(int sessionId, int tx);
        Task<IgnoreKartArgs.Response> IgnoreKart(int sessionId, int kartId);
        Task<GetKartsArgs.Response> GetKarts(bool showArchived = false, bool showUnavailable = false);
        Task<GetKartArgs.Response> GetKart(int kartId);
        Task<ResynchronizeLoopsArgs.Response> ResynchronizeLoops();
        Task<ResynchronizeDisplaysArgs.Response> ResynchronizeDisplays();
        /// <summary>
        /// Duration is passed as a string here, as in ChangeSessionDuration, UpdateRunDuration and
        /// CreateArriveAndDrive's runDuration, while CreateArriveAndDrive's delays are TimeSpan
        /// values.
        /// </summary>
        Task<CopySessionArgs.Response> CopySession(int eventId, int idOfSessionToCopy, string sessionName, DateTime startTime, string duration, bool copyCompetitors, bool copyKartAssignment);
        /// <summary>
        /// AddSession and UpdateSession take the same UpdateSessionParams type; adding keys it by
        /// event id and updating by session id.
        /// </summary>
        Task<AddSessionArgs.Response> AddSession(int eventId, UpdateSessionParams data);
        Task<UpdateSessionArgs.Response> UpdateSession(int sessionId, UpdateSessionParams data);
        Task<DeleteSessionArgs.Response> DeleteSession(int eventId, int sessionId);
        /// <summary>
        /// Merges follow the same pattern as sessions: AddMerge takes the event id, UpdateMerge and
        /// DeleteMerge take only the merge id.
        /// </summary>
        Task<AddMergeArgs.Response> AddMerge(int eventId, UpdateMergeParams updateMergeParams);
        Task<UpdateMergeArgs.Response> UpdateMerge(int mergeId, UpdateMergeParams data);
        Task<DeleteMergeArgs.Response> DeleteMerge(int mergeId);
        /// <summary>
        /// All parameters except externalEventBookingId and publishToWeb are required;
        /// hideCompetitorsAfter and delayBetweenSessions are TimeSpan while runDuration is a
        /// string.
        /// </summary>
        Task<CreateArriveAndDriveArgs.Response> CreateArriveAndDrive(int trackId, int raceClassId, KartAssignmentType assignmentType, DateTime eventStartTime, bool runSeparateSessions, string runDuration, TimeSpan delayBetweenSessions, TimeSpan hideCompetitorsAfter, bool printResult, bool printLaptimes, string externalEventBookingId = null, bool publishToWeb = false);
        Task<ChangeSessionDurationArgs.Response> ChangeSessionDuration(int sessionId, string duration, DurationDirectionInfo direction);
        Task<SetRaceTimeVisibilityArgs.Response> SetRaceTimeVisibility(bool showRaceTime);
        /// <summary>
        /// Unlike ChangeSessionDuration above, this takes no session id; trackId, minLaptime and
        /// startLapNumber are nullable and have no defaults.
        /// </summary>
        Task<ChangeSessionTimingConfigurationArgs.Response> ChangeSessionTimingConfiguration(int? trackId, ClockStartMode clockStartMode, TimeStamp? minLaptime, int? startLapNumber);
        /// <summary>
        /// The three Create methods share the required track, kart assignment, retainKart and start
        /// time parameters and an optional externalEventBookingId; CreateEndurance and
        /// CreateGrandPrix also accept an optional eventImportId Guid.
        /// </summary>
        Task<CreateEmptyEventArgs.Response> CreateEmptyEvent(int trackId, int promoterId, string eventName, KartAssignmentType kartAllocationType, bool retainKartAcrossSessions, DateTime startTime, ClassGroupInfo[] classSelections, string externalEventBookingId = null, short? champRoundNumber = null, bool publishResults = false, string resultEventCode = null);
        /// <summary>
        /// endTime is a nullable DateTime with no default, so it must be passed, even as null;
        /// practice, qualifying and race settings are separate SessionSettingsInfo arguments.
        /// </summary>
        Task<CreateEnduranceArgs.Response> CreateEndurance(int trackId, int raceClassId, string eventName, KartAssignmentType kartAllocationType, bool retainKartAcrossSessions, DateTime startTime, DateTime? endTime, SessionSettingsInfo practiceSettings, SessionSettingsInfo qualifyingSettings, SessionSettingsInfo raceSettings, int numberOfGroups, int numberOfCompetitors, int numberOfKarts, string externalEventBookingId = null, Guid? eventImportId = null);
        Task<CreateGrandPrixArgs.Response> CreateGrandPrix(string eventName, DateTime startTime, int trackId, int raceClassId, int championshipId, short roundNumber, int numberOfCompetitors, KartAssignmentType kartAssignmentTypeId, bool retainKartAcrossSessions, NumberDisplayMode numberDisplayMode, bool? useTxMap, GrandPrixPracticeSettings practiceSettings, GrandPrixHeatSettings heatSettings, GrandPrixFinalSettings finalSettings, string externalEventBookingId = null, Guid? eventImportId = null, bool? publishResults = null);
        Task<GetSessionTypesArgs.Response> GetSessionTypes();
        Task<GetPointSchemesArgs.Response> GetPointSchemes(bool showArchived);
        Task<CancelChequeredFlagArgs.Response> CancelChequeredFlag(int sessionId);
        Task<AllCompetitorsFinishedArgs.Response> AllCompetitorsFinished(int sessionId);
        /// <summary>
        /// Every parameter is required, so an update must supply the full set of event values,
        /// including officials and images, not only the fields being changed.
        /// </summary>
        Task<UpdateEventArgs.Response> UpdateEvent(int eventId, string newName, DateTime newDate, DateTime newEndDate, int promoterId, int trackId, bool isTeamEvent, bool publishResultToWeb, string resultsEventCode, KartAssignmentType kartAssignmentType, bool retainKart, bool useTransponderMap, EventOfficialInfo[] officials, string headerImage, string footerImage, bool showInWebsiteEventList, EventCompetitorType competitorType, TimingSource primaryTimingSource, NumberDisplayMode numberDisplayMode, string ukartEventId, bool publishScheduledStartTimes, double qualifyingSessionPercentageThreshold, bool publishNotifications, bool publishSessionRunningTime);
        Task<DeleteEventArgs.Response> DeleteEvent(int eventId);
        Task<UpdateGridPositionArgs.Response> UpdateGridPosition(int sessionId, int raceCompetitorIdToMove, int targetRaceCompetitorId, InsertPositionInfo insertPosition);
        Task<ClearSessionGridArgs.Response> ClearSessionGrid(int sessionId);
        /// <summary>
        /// transponderNumber is a non-nullable int in both AddKart and UpdateKart; UpdateKart also
        /// takes notes and archived, which AddKart lacks.
        /// </summary>
        Task<AddKartArgs.Response> AddKart(string name, string number, int raceClassId, string chassisNumber, string engineNumber, int transponderNumber, bool isAvailable);
        Task<UpdateKartArgs.Response> UpdateKart(int kartId, string newName, string newNumber, int raceClassId, string chassisNumber, string engineNumber, int transponderNumber, string notes, bool archived, bool isAvailable);
        /// <summary>
        /// UpdateTrack and AddTrack take the same values apart from the leading trackId; minLaptime
        /// is nullable in both.
        /// </summary>
        Task<UpdateTrackArgs.Response> UpdateTrack(int trackId, string code, string name, int length, string gridType, bool shortcutOnFirstLap, bool startLineAfterLoop, TimeStamp? minLaptime, string circuitMap, TrackFlagPointInfo[] flagPoints);
        Task<AddTrackArgs.Response> AddTrack(string code, string trackName, int length, string gridType, bool shortcutOnFirstLap, bool startLineAfterLoop, TimeStamp? minLaptime, string circuitMap, TrackFlagPointInfo[] flagPoints);
        Task<GetPromoterArgs.Response> GetPromoter(int promoterId);
        /// <summary>
        /// AddPromoter and UpdatePromoter take the same long, all-required list apart from
        /// UpdatePromoter's leading id; a field added to one has to be added to the other in the
        /// same position.
        /// </summary>
        Task<AddPromoterArgs.Response> AddPromoter(string name, string websiteUrl, string email, string phoneNumber, string imageUrl, double? reportHeaderHeight, string liveTimingUrl, int? resultSiteId, string resultSiteUrl, string resultApiToken, EventSource eventSource, string importUrl, string importToken, string importKey, int searchStartOffset, int searchEndOffset, bool firstHeatInEntryOrder, ClassificationOption classificationOption, int classificationOptionLaps, double classificationOptionPercentage, bool autoConfirmResults, bool isDefault, KartAssignmentType kartAssignment, NumberDisplayMode numberDisplayMode, ApplyPenaltiesIn penaltyApplicationOrder, bool raceNumbersForQualifying, string reportFooterImage, GridReportFormat defaultGridReportFormat, string publicResultUrlRoot, int numberOfRecordsToPrint, PlacePenaltyModeInfo placePenaltyMode, bool disableReportScaling, bool autoHoldResults, bool showNationality, string[] selectedResources, bool lateEntriesOnBackOfGrid, string competitorResultReportText, string competitorResultReportImage, PaperSize paperSize, bool publishScheduledStartTimes, double qualifyingSessionPercentageThreshold, bool publishNotifications, bool publishSessionRunningTime, bool includeDnfInReverseGrid, bool includeDnsInReverseGrid, bool includeDsqInReverseGrid);
        Task<UpdatePromoterArgs.Response> UpdatePromoter(int id, string name, string websiteUrl, string email, string phoneNumber, string imageUrl, double? reportHeaderHeight, string liveTimingUrl, int? resultSiteId, string resultSiteUrl, string resultApiToken, EventSource eventSource, string importUrl, string importToken, string importKey, int searchStartOffset, int searchEndOffset, bool firstHeatInEntryOrder, ClassificationOption classificationOption, int classificationOptionLaps, double classificationOptionPercentage, bool autoConfirmResults, bool isDefault, KartAssignmentType kartAssignment, NumberDisplayMode numberDisplayMode, ApplyPenaltiesIn penaltyApplicationOrder, bool raceNumbersForQualifying, string reportFooterImage, GridReportFormat defaultGridReportFormat, string publicResultUrlRoot, int numberOfRecordsToPrint, PlacePenaltyModeInfo placePenaltyMode, bool disableReportScaling, bool autoHoldResults, bool showNationality, string[] selectedResources, bool lateEntriesOnBackOfGrid, string competitorResultReportText, string competitorResultReportImage, PaperSize paperSize, bool publishScheduledStartTimes, double qualifyingSessionPercentageThreshold, bool publishNotifications, bool publishSessionRunningTime, bool includeDnfInReverseGrid, bool includeDnsInReverseGrid, bool includeDsqInReverseGrid);
        /// <summary>
        /// Officials, official roles and default officials are each replaced through their own call
        /// with an array for one promoter id.
        /// </summary>
        Task<UpdatePromoterOfficialsArgs.Response> UpdatePromoterOfficials(int promoterId, OfficialInfo[] officials);
        Task<UpdatePromoterOfficialRolesArgs.Response> UpdatePromoterOfficialRoles(int promoterId, OfficialRoleInfo[] officialRoles);
        Task<UpdatePromoterDefaultOfficialsArgs.Response> UpdatePromoterDefaultOfficials(int promoterId, DefaultOfficialInfo[] defaultOfficials);
        /// <summary>
        /// Session bookings use the SessionBookingInfo type nested in RegisterArriveAndDriveArgs
        /// rather than a shared DTO.
        /// </summary>
        Task<RegisterArriveAndDriveArgs.Response> RegisterArriveAndDrive(int eventId, string competitorName, RegisterArriveAndDriveArgs.SessionBookingInfo[] sessionBookings);
        Task<StartArriveAndDriveArgs.Response> StartArriveAndDrive(int eventId);
        Task<StopArriveAndDriveArgs.Response> StopArriveAndDrive(int eventId);
        /// <summary>
        /// printCompetitorResult is required, so each caller ending a run decides whether a result
        /// is printed.
        /// </summary>
        Task<EndRunArgs.Response> EndRun(int sessionId, int raceCompetitorId, bool printCompetitorResult);
        Task<GetKartAssignmentHistoryArgs.Response> GetKartAssignmentHistory(int sessionId);
        Task<AddCompetitorToQueueArgs.Response> AddCompetitorToQueue(int eventId, int eventCompetitorId, int bookingId);
        Task<GetQueuedCompetitorsArgs.Response> GetQueuedCompetitors(int eventId);
        Task<UpdateRunDurationArgs.Response> UpdateRunDuration(int sessionId, int raceCompetitorId, string runDuration);
        Task<GetLeaderboardArgs.Response> GetLeaderboard(int eventId);
        Task<RecalculateResultArgs.Response> RecalculateResult(int sessionId, bool amended);
        /// <summary>
        /// Adjusted values are nullable while mustCount and ineligible flags are plain bools, so
        /// each call must state those four flags explicitly even when adjusting only one value.
        /// </summary>
        Task<ApplyResultAdjustmentArgs.Response> ApplyResultAdjustment(int sessionId, int raceCompetitorId, short? adjustedPosition, short? adjustedLaps, TimeStamp? adjustedRaceTime, TimeStamp? adjustedBestLapTime, TimeStamp? adjustedSecondBestLapTime, double? adjustedHeatPoints, double? adjustedChampPoints, bool mustCountHeatPoints, bool mustCountChampPoints, bool ineligibleForChampPoints, bool ineligibleForHeatPoints, bool? adjustedStarter, bool? adjustedFinisher);
        Task<GetNumberOfSectorsArgs.Response> GetNumberOfSectors();
        /// <summary>
        /// AddRaceClass and UpdateRaceClass take the same list apart from UpdateRaceClass's leading
        /// id; precision is a TimeStamp.Precision value and penaltySchemeId is a required int.
        /// </summary>
        Task<AddRaceClassArgs.Response> AddRaceClass(string code, string name, SubClassInfo[] subClasses, bool allowSubClassLapRecords, bool isArchived, bool isChampClass, bool allowPersonalTransponders, TimeStamp.Precision precision, bool isOwnerDriver, int penaltySchemeId, string numberBgColour, string numberFgColour, string noviceNumberBgColour, string noviceNumberFgColour);
        Task<UpdateRaceClassArgs.Response> UpdateRaceClass(int id, string code, string name, SubClassInfo[] subClasses, bool allowSubClassLapRecords, bool isArchived, bool isChampClass, bool allowPersonalTransponders, TimeStamp.Precision precision, bool isOwnerDriver, int penaltySchemeId, string numberBgColour, string numberFgColour, string noviceNumberBgColour, string noviceNumberFgColour);
        /// <summary>
        /// AddPrinter and UpdatePrinter take the same values apart from the printer id; isDefault
        /// is required in both.
        /// </summary>
        Task<AddPrinterArgs.Response> AddPrinter(string friendlyName, string printerName, int numberOfResults, int numberOfGrids, bool isDefault);
        Task<UpdatePrinterArgs.Response> UpdatePrinter(int printerId, string friendlyName, string printerName, int numberOfResults, int numberOfGrids, bool isDefault);
        Task<GetPrintersArgs.Response> GetPrinters(bool forceReload);
        Task<GetSystemPrintersArgs.Response> GetSystemPrinters();
        Task<GetPrinterArgs.Response> GetPrinter(int printerId);
        Task<RegenerateGridArgs.Response> RegenerateGrid(int sessionId);
        /// <summary>
        /// Only eventId and sessionIds are required; every grid option may be omitted and defaults
        /// to null.
        /// </summary>
        Task<CalculateGridArgs.Response> CalculateGrid(int eventId, int[] sessionIds, bool? splitByClass = null, bool? splitBySubClass = null, string[] gridClassOrder = null, SessionGridSettingsInfo[] sessionGridSettings = null, int? gridType = null, int? tiebreak = null, GridOption? option = null);
        Task<ResetClockArgs.Response> ResetClock(int sessionId);
        Task<StartClockArgs.Response> StartClock(int sessionId);
        Task<GetAllSettingsArgs.Response> GetAllSettings();
        /// <summary>
        /// The setting value is passed as a string for every TimingSettingKey.
        /// </summary>
        Task<SaveTimingSettingArgs.Response> SaveTimingSetting(TimingSettingKey key, string value);
        Task<GetCompetitorGroupsArgs.Response> GetCompetitorGroups(int eventId);
        Task<GetHeatGroupsArgs.Response> GetHeatGroups(int eventId);
        Task<GetGridTiebreaksArgs.Response> GetGridTiebreaks();
        Task<GetGridTypesArgs.Response> GetGridTypes();
        Task<SetCompetitorStatusArgs.Response> SetCompetitorStatus(int raceCompetitorId, string newStatus);
        Task<GetCompetitorStatusArgs.Response> GetCompetitorStatus(int raceCompetitorId);
        /// <summary>
        /// Lap adjustment is a short, unlike the int ids elsewhere.
        /// </summary>
        Task<UpdateLapAdjustmentArgs.Response> UpdateLapAdjustment(int raceCompetitorId, short lapAdjustment);
        Task<GetLapsForCompetitorArgs.Response> GetLapsForCompetitor(int sessionId, int raceCompetitorId);
        Task<GetPenaltyTypesArgs.Response> GetPenaltyTypes();
        Task<GetCompetitorPenaltiesArgs.Response> GetCompetitorPenalties(int sessionId, int raceCompetitorId);
        /// <summary>
        /// penaltyValue is a float while champPenalty is an int and is passed alongside the
        /// applyToChamp flag.
        /// </summary>
        Task<AddPenaltyArgs.Response> AddPenalty(int sessionId, int raceCompetitorId, PenaltyTypeInfo penaltyType, float penaltyValue, string comment, bool applyToChamp, int champPenalty);
        Task<RemovePenaltyArgs.Response> RemovePenalty(int sessionId, int raceCompetitorId, int penaltyId);
        /// <summary>
        /// Takes the long lap passing id of the lap to split and an int count for splitInto.
        /// </summary>
        Task<SplitLapArgs.Response> SplitLap(int sessionId, int raceCompetitorId, long lapPassingId, int splitInto);
        Task<UpdatePassingStatusArgs.Response> UpdatePassingStatus(int sessionId, int raceCompetitorId, long lapPassingId, LapStatus newStatus);
        /// <summary>
        /// UpdateMultipleLapStates, DisallowLapTimes and AllowLapTimes take arrays of long lap
        /// passing ids for one session, unlike UpdatePassingStatus above, which takes a single
        /// passing and a competitor.
        /// </summary>
        Task<UpdateMultipleLapStatesArgs.Response> UpdateMultipleLapStates(int sessionId, long[] lapPassingIds, LapStatus newStatus);
        Task<DisallowLapTimesArgs.Response> DisallowLapTimes(int sessionId, long[] lapPassingIds);
        Task<AllowLapTimesArgs.Response> AllowLapTimes(int sessionId, long[] lapPassingIds);
        Task<GetLapsArgs.Response> GetLaps(int sessionId);
        Task<GetSessionPitstopsArgs.Response> GetSessionPitstops(int sessionId);
        /// <summary>
        /// SetFirstLap and SetFirstFinisher identify the passing by a long passingId within the
        /// given session.
        /// </summary>
        Task<SetFirstLapArgs.Response> SetFirstLap(int sessionId, long passingId);
        Task<SetFirstFinisherArgs.Response> SetFirstFinisher(int sessionId, long passingId);
        /// <summary>
        /// Scores and the excluded, DNS and DNF scores are strings; AddPointScheme and
        /// UpdatePointScheme differ only by the leading id.
        /// </summary>
        Task<AddPointSchemeArgs.Response> AddPointScheme(string pointSchemeName, PointSchemeTypeInfo pointSchemeType, bool archived, bool membersOnly, string excludedScore, string dnsScore, string dnfScore, string[] scores);
        Task<UpdatePointSchemeArgs.Response> UpdatePointScheme(int pointSchemeId, string pointSchemeName, PointSchemeTypeInfo pointSchemeType, bool archived, bool membersOnly, string excludedScore, string dnsScore, string dnfScore, string[] scores);
        Task<GetPointSchemeArgs.Response> GetPointScheme(int pointSchemeId);
        Task<RegisterTyresArgs.Response> RegisterTyres(int sessionId, int eventCompetitorId, TyreTypeInfo tyreType, string engine);
        Task<LookupEventCompetitorArgs.Response> LookupEventCompetitor(int eventId, string externalCompetitorId);
        Task<GetMissedLapsArgs.Response> GetMissedLaps();
        Task<GetServiceItemsArgs.Response> GetServiceItems();
        Task<GetKartComponentsArgs.Response> GetKartComponents();
        Task<GetKartMaintenanceSettingsArgs.Response> GetKartMaintenanceSettings();
        /// <summary>
        /// Takes a single int, fuelLapsPerTank, as the only maintenance setting it can change.
        /// </summary>
        Task<UpdateKartMaintenanceSettingsArgs.Response> UpdateKartMaintenanceSettings(int fuelLapsPerTank);
        /// <summary>
        /// fromDate is nullable but toDate is required, and neither has a default.
        /// </summary>
        Task<GetKartMaintenanceInfoArgs.Response> GetKartMaintenanceInfo(int kartId, DateTime? fromDate, DateTime toDate);
        Task<GetKartMaintenanceHistoryArgs.Response> GetKartMaintenanceHistory(int kartId);
        Task<RecordKartServicingArgs.Response> RecordKartServicing(int kartId, int serviceItemId, string servicedBy);
        Task<RecordKartComponentReplacementArgs.Response> RecordKartComponentReplacement(int kartId, int kartComponentId, string changedBy);
        Task<RecordKartRefueledArgs.Response> RecordKartRefueled(int kartId, string refueledBy);
        /// <summary>
        /// bestLapOption is a nullable GridOption with no default, so it must be passed, even as
        /// null.
        /// </summary>
        Task<CalculateMergeResultArgs.Response> CalculateMergeResult(int eventId, int mergeId, bool forceRecalculate, bool confirm, GridOption? bestLapOption);
        Task<GetMergeLeaderboardArgs.Response> GetMergeLeaderboard(bool team);
        Task<GetCountriesArgs.Response> GetCountries(bool forceReload);
        Task<GetMergeTypesArgs.Response> GetMergeTypes();
        Task<GetMergeTiebreaksArgs.Response> GetMergeTiebreaks();
        Task<RecordCircuitSafetyCheckArgs.Response> RecordCircuitSafetyCheck(string checkedBy);
        Task<GetLatestCircuitSafetyCheckArgs.Response> GetLatestCircuitSafetyCheck();
        /// <summary>
        /// UploadResult and SaveUploadResultFile take the same event, session and merge arguments;
        /// only UploadResult takes the uploadId Guid.
        /// </summary>
        Task<UploadResultArgs.Response> UploadResult(int eventId, DateTime eventDate, string eventName, string eventCode, int[] sessionIds, int[] mergeIds, bool showInWebsiteEventList, Guid uploadId);
        Task<SaveUploadResultFileArgs.Response> SaveUploadResultFile(int eventId, DateTime eventDate, string eventName, string eventCode, int[] sessionIds, int[] mergeIds, bool showInWebsiteEventList);
        Task<SaveTkzExportFileArgs.Response> SaveTkzExportFile(int eventId);
        Task<UploadChampionshipTableArgs.Response> UploadChampionshipTable(int championshipId);
        Task<GetTranspondersArgs.Response> GetTransponders(bool forceRefresh = false);
        Task<SaveTransponderArgs.Response> SaveTransponder(int transponderId, int longNumber);
        /// <summary>
        /// SaveTransponder updates one transponder's longNumber, while SaveTransponders takes a
        /// whole TransponderInfo array.
        /// </summary>
        Task<SaveTranspondersArgs.Response> SaveTransponders(TransponderInfo[] transponders);
        Task<ExportTranspondersArgs.Response> ExportTransponders();
        Task<UpdateTransponderMapArgs.Response> UpdateTransponderMap(string kartNumber, int transponderId);
        Task<GetTransponderMapArgs.Response> GetTransponderMap();
        Task<RemoveCompetitorFromGridArgs.Response> RemoveCompetitorFromGrid(int sessionId, int raceCompetitorId);
        Task<SetNoChampPointsArgs.Response> SetNoChampPoints(int raceCompetitorId, bool noChampPoints, bool noHeatPoints);
        /// <summary>
        /// The four heat grid methods take the event id and a CompetitorGroupInfo array; the random
        /// ones also take RandomHeatGridSettings, and CreateOrUpdateHeatGrids additionally takes
        /// the HeatGridInfo grid.
        /// </summary>
        Task<GetHeatGridSettingsArgs.Response> GetHeatGridSettings(int eventId, CompetitorGroupInfo[] groups);
        Task<GenerateRandomHeatGridsArgs.Response> GenerateRandomHeatGrids(int eventId, CompetitorGroupInfo[] groups, RandomHeatGridSettings settings);
        Task<CreateOrUpdateHeatGridsArgs.Response> CreateOrUpdateHeatGrids(int eventId, CompetitorGroupInfo[] groups, RandomHeatGridSettings settings, HeatGridInfo[] grid);
        Task<GenerateHeatGridsArgs.Response> GenerateHeatGrids(int eventId, CompetitorGroupInfo[] groups);
        Task<GetSessionCommentArgs.Response> GetSessionComment(int sessionId);
        Task<UpdateSessionCommentArgs.Response> UpdateSessionComment(int sessionId, string newComment);
        /// <summary>
        /// resetRaceNumbers is required, so changing start times always makes the caller state
        /// whether race numbers are reset; SetRaceNumbers below sets them directly.
        /// </summary>
        Task<SetSessionStartTimesArgs.Response> SetSessionStartTimes(int eventId, SessionStartTimeInfo[] startTimes, bool resetRaceNumbers);
        Task<SetSessionDurationsArgs.Response> SetSessionDurations(int eventId, SessionDurationInfo[] durations);
        Task<SetRaceNumbersArgs.Response> SetRaceNumbers(int eventId, SessionRaceNumberInfo[] numberMap);
        Task<GetMeetingExclusionInfoArgs.Response> GetMeetingExclusionInfo(int eventId, int eventCompetitorId);
        /// <summary>
        /// ExcludeFromMeeting and CancelExclusionFromMeeting share sessionIdsToReissue and
        /// printOptions as arrays of string and int tuples.
        /// </summary>
        Task<ExcludeFromMeetingArgs.Response> ExcludeFromMeeting(int eventId, int eventCompetitorId, ExcludeFromMeetingType option, string exclusionComment, int[] sessionIdsToReissue, Tuple<string, int>[] printOptions);
        Task<CancelExclusionFromMeetingArgs.Response> CancelExclusionFromMeeting(int eventId, int eventCompetitorId, int[] sessionIdsToReissue, Tuple<string, int>[] printOptions);
        Task<GetChampionshipTableArgs.Response> GetChampionshipTable(int championshipId, bool showAllCompetitors);
        Task<ExportChampionshipTableToExcelArgs.Response> ExportChampionshipTableToExcel(int championshipId, bool compress);
        Task<ExportCsvResultsArgs.Response> ExportCsvResults(int eventId);
        Task<ExportFiaIkrResultsArgs.Response> ExportFiaIkrResults(int eventId, FiaIkrResultSelection[] resultsToExport);
        /// <summary>
        /// Only championshipId and raceClassId are required; the rest of the optional tail matches
        /// AddChampionship's, which in turn requires raceClassId and newName.
        /// </summary>
        Task<UpdateChampionshipArgs.Response> UpdateChampionship(int championshipId, int raceClassId, string newName = null, bool? archived = null, short? minimumEntry = null, bool? membersOnly = null, bool? mustCountNonMemberScores = null, int? numberOfRounds = null, short? heatsPerRound = null, short? preFinalsPerRound = null, short? finalsPerRound = null, short? heatsToDrop = null, short? preFinalsToDrop = null, short? finalsToDrop = null, short? dropScoresFromRound = null, int[] abandonedRounds = null, int[] mustCountRounds = null, short? roundsToDrop = null, bool? combineRoundScores = null, ChampionshipDropScoreOption? dropScoreOption = null, bool? splitBySubClass = null, bool? mustCountZeroScores = null, MustCountExclusionOption? mustCountExclusions = null, bool? separateNovices = null, int? penaltyThreshold = null, string championshipCode = null, int[] mandatoryRounds = null, bool? lowHighPoints = null, ChampBonusPointsInfo[] bonusPoints = null, bool? autoUpload = null, int? maximumZeroOrMissingScoresToCount = null, bool? showDriverNumber = null);
        Task<CopyChampionshipArgs.Response> CopyChampionship(int championshipIdToCopy, int raceClassId, string newName, string championshipCode = null);
        Task<AddChampionshipArgs.Response> AddChampionship(int raceClassId, string newName, bool? archived = null, short? minimumEntry = null, bool? membersOnly = null, bool? mustCountNonMemberScores = null, int? numberOfRounds = null, short? heatsPerRound = null, short? preFinalsPerRound = null, short? finalsPerRound = null, short? heatsToDrop = null, short? preFinalsToDrop = null, short? finalsToDrop = null, short? dropScoresFromRound = null, int[] abandonedRounds = null, int[] mustCountRounds = null, short? roundsToDrop = null, bool? combineRoundScores = null, ChampionshipDropScoreOption? dropScoreOption = null, bool? splitBySubClass = null, bool? mustCountZeroScores = null, MustCountExclusionOption? mustCountExclusions = null, bool? separateNovices = null, int? penaltyThreshold = null, string championshipCode = null, int[] mandatoryRounds = null, bool? lowHighPoints = null, ChampBonusPointsInfo[] bonusPoints = null, bool? autoUpload = null, int? maximumZeroOrMissingScoresToCount = null, bool? showDriverNumber = null);
        Task<GetChampionshipArgs.Response> GetChampionship(int championshipId);
        /// <summary>
        /// Round and race score overrides take a nullable double score, so a caller can pass null
        /// as well as a number.
        /// </summary>
        Task<SetChampionshipTableRoundScoreArgs.Response> SetChampionshipTableRoundScore(int championshipId, int competitorId, short roundNumber, double? score);
        Task<SetChampionshipTableRaceScoreArgs.Response> SetChampionshipTableRaceScore(int championshipId, int competitorId, string raceTypeCode, short roundNumber, short raceTypeNumber, double? score);
        /// <summary>
        /// Race-level calls identify the race by raceTypeCode, roundNumber and raceTypeNumber
        /// together.
        /// </summary>
        Task<SetChampionshipRaceMustCountArgs.Response> SetChampionshipRaceMustCount(int championshipId, int competitorId, string raceTypeCode, short roundNumber, short raceTypeNumber, bool mustCount);
        Task<SetChampionshipScoreTiebreakArgs.Response> SetChampionshipScoreTiebreak(int championshipId, int competitorId, short tiebreak);
        Task<SetChampionshipScorePenaltyArgs.Response> SetChampionshipScorePenalty(int championshipId, int competitorId, double? penalty);
        /// <summary>
        /// bookedEvent is optional and defaults to null; CreateCompositeEvent below takes an array
        /// of templates instead of one.
        /// </summary>
        Task<CreateEventArgs.Response> CreateEvent(string eventName, EventTemplateArgs eventTemplateArgs, ImportEventDetailsInfo bookedEvent = null);
        Task<EnableDisplayArgs.Response> EnableDisplay(string displayName);
        Task<CreateCompositeEventFromImportArgs.Response> CreateCompositeEventFromImport(ImportEventDetailsInfo importEventInfo);
        Task<CreateCompositeEventArgs.Response> CreateCompositeEvent(string eventName, EventTemplateArgs[] templates);
        Task<GetSessionsRequiringGridsArgs.Response> GetSessionsRequiringGrids(int eventId, int? sessionId, int? mergeId);
        Task<SetSessionWeatherArgs.Response> SetSessionWeather(int sessionId, WeatherStatusInfo weather);
        Task<GetSessionWeatherArgs.Response> GetSessionWeather(int sessionId);
        Task<AddClassesToEventArgs.Response> AddClassesToEvent(int eventId, RaceClassSelectionDto[] classes);
        /// <summary>
        /// missingTxps is an int array passed with firstTx and an AllocationTypeInfo for the given
        /// event and championship.
        /// </summary>
        Task<AllocateTranspondersArgs.Response> AllocateTransponders(int eventId, int championshipId, int firstTx, int[] missingTxps, AllocationTypeInfo allocationType);
        Task<GetPenaltySchemesArgs.Response> GetPenaltySchemes(bool includeArchived);
        Task<GetPenaltySchemeArgs.Response> GetPenaltyScheme(int penaltySchemeId);
        /// <summary>
        /// AddPenaltyScheme and UpdatePenaltyScheme both take a whole PenaltySchemeInfo rather than
        /// an id plus fields.
        /// </summary>
        Task<AddPenaltySchemeArgs.Response> AddPenaltyScheme(PenaltySchemeInfo ps);
        Task<UpdatePenaltySchemeArgs.Response> UpdatePenaltyScheme(PenaltySchemeInfo ps);
        Task<RestartDecodersArgs.Response> RestartDecoders();
        Task<StartDecodersArgs.Response> StartDecoders();
        Task<GetReportImagesArgs.Response> GetReportImages();
        /// <summary>
        /// Report and signature images are sent as a file name with raw bytes.
        /// </summary>
        Task<AddReportImageArgs.Response> AddReportImage(string fileName, byte[] data);
        Task<GetSignatureImagesArgs.Response> GetSignatureImages();
        Task<AddSignatureImageArgs.Response> AddSignatureImage(string fileName, byte[] data);
        Task<GetDisplaySettingsArgs.Response> GetDisplaySettings();
        /// <summary>
        /// All display settings are passed in one call as separate settings objects and a flag
        /// point array.
        /// </summary>
        Task<UpdateDisplaySettingsArgs.Response> UpdateDisplaySettings(SingleLineDisplaySettings singleLineDisplaySettings, MultiLineDisplaySettings[] multiLineDisplaySettings, LiveTimingDisplaySettings liveTimingSettings, EflagDisplaySettings eflagDisplaySettings, SafetyLightDisplaySettings safetyLightSettings, FlagPointInfo[] flagPoints, RMonitorDisplaySettings rMonitorSettings);
        Task<TestDisplayArgs.Response> TestDisplay(int displayId);
        Task<GetArriveAndDriveRunsArgs.Response> GetArriveAndDriveRuns(int eventId);
        Task<ShowClockOnLapCounterArgs.Response> ShowClockOnLapCounter();
        /// <summary>
        /// Clears allocated karts for an explicit array of race competitor ids within the given
        /// event and session.
        /// </summary>
        Task<ClearAllocatedKartsArgs.Response> ClearAllocatedKarts(int eventId, int sessionId, int[] raceCompetitorIds);
        Task<UpdateCompetitorGroupsArgs.Response> UpdateCompetitorGroups(int eventId, CompetitorGroupInfo[] competitorGroups, int raceClassId);
        /// <summary>
        /// The order of the two competitor ids matters: the first is kept and the second removed,
        /// and both are plain ints, so swapping them compiles.
        /// </summary>
        Task<MergeCompetitorArgs.Response> MergeCompetitor(int championshipId, int idOfCompetitorToKeep, int idOfCompetitorToBeRemoved);
        Task<GetChampionshipCompetitorsArgs.Response> GetChampionshipCompetitors(int championshipId);
        Task<SwitchChampionshipArgs.Response> SwitchChampionship(int eventId, int currentChampionshipId, int toChampionshipId);
        Task<ApplyLeaderboardAdjustmentArgs.Response> ApplyLeaderboardAdjustment(int eventId, int eventCompetitorId, double adjustment);
        /// <summary>
        /// useTxMap is required, so every copy of kart assignments states whether the transponder
        /// map is used.
        /// </summary>
        Task<CopyKartAssignmentsArgs.Response> CopyKartAssignments(int sessionId, int fromSessionId, bool useTxMap);
        Task<StartYellowFlagArgs.Response> StartYellowFlag(int sessionId);
        Task<EndYellowFlagArgs.Response> EndYellowFlag(int sessionId);
        Task<StartNextArriveAndDriveRunArgs.Response> StartNextArriveAndDriveRun(int eventId);
        Task<UpdateAutoPrintSettingsArgs.Response> UpdateAutoPrintSettings(int sessionId, short autoPrintInterval);
        Task<DeletePrinterArgs.Response> DeletePrinter(int printerId);
        /// <summary>
        /// Colour overrides are strings, with subclass data and the transponder map flag passed in
        /// the same call.
        /// </summary>
        Task<UpdateCompetitorGroupOverridesArgs.Response> UpdateCompetitorGroupOverrides(int eventId, int raceClassId, string numberBgColourOverride, string numberFgColourOverride, string noviceNumberBgColourOverride, string noviceNumberFgColourOverride, SubClassInfo[] subClasses, bool useTransponderMap);
        Task<CopyTranspondersFromEventArgs.Response> CopyTranspondersFromEvent(int originalEventId, int targetEventId, int[] championshipIds);
        /// <summary>
        /// raceCompetitorId and timeStamp are nullable with no defaults, so both must be passed,
        /// even as null; UpdateManualPassingTimestamp below requires both.
        /// </summary>
        Task<AddManualPassingArgs.Response> AddManualPassing(int sessionId, int? raceCompetitorId, RawTimeStamp? timeStamp);
        Task<UpdateManualPassingTimestampArgs.Response> UpdateManualPassingTimestamp(int sessionId, int raceCompetitorId, long lapPassingId, RawTimeStamp timestamp);
        Task<AssignLapArgs.Response> AssignLap(int sessionId, long lapPassingId, int raceCompetitorId);
        Task<DeletePassingArgs.Response> DeletePassing(int sessionId, long passingId);
        /// <summary>
        /// Sporting and technical states are separate InvestigatoryState values; comments are set
        /// through the next method.
        /// </summary>
        Task<UpdateSessionInvestigatoryStateArgs.Response> UpdateSessionInvestigatoryState(int sessionId, InvestigatoryState sportingState, InvestigatoryState technicalState);
        Task<UpdateSessionInvestigatoryCommentsArgs.Response> UpdateSessionInvestigatoryComments(int sessionId, string sportingComment, string technicalComment);
        Task<SetTeamDriverArgs.Response> SetTeamDriver(int sessionId, int raceCompetitorId, string[] drivers);
        Task<SwitchCompetitorArgs.Response> SwitchCompetitor(int eventId, int sessionId, int currentRaceCompetitorId, int newEventCompetitorId);
        Task<AddChampionshipCompetitorsArgs.Response> AddChampionshipCompetitors(int championshipId, AddChampionshipCompetitorsInfo[] competitors);
        /// <summary>
        /// Addressed by flagPointId rather than by session.
        /// </summary>
        Task<SetSafetyLightArgs.Response> SetSafetyLight(int flagPointId, SafetyLightState state);
        /// <summary>
        /// Breaks are always addressed by eventId, with breakId added for update, delete and get.
        /// </summary>
        Task<AddBreakArgs.Response> AddBreak(int eventId, string name, DateTime startTime, DateTime endTime);
        Task<UpdateBreakArgs.Response> UpdateBreak(int eventId, int breakId, string name, DateTime startTime, DateTime endTime);
        Task<DeleteBreakArgs.Response> DeleteBreak(int eventId, int breakId);
        Task<GetBreakArgs.Response> GetBreak(int eventId, int breakId);
        Task<RefreshRMonitorArgs.Response> RefreshRMonitor();
        /// <summary>
        /// Adjusted points and championship points are nullable doubles; the target is identified
        /// by event, merge, merge result and event competitor ids together.
        /// </summary>
        Task<ApplyMergeResultAdjustmentArgs.Response> ApplyMergeResultAdjustment(int eventId, int mergeId, int mergeResultId, int eventCompetitorId, double? adjustedPoints, double? adjustedChampPoints, string comment);
    }
}
