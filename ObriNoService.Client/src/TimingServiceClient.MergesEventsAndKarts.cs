/*
 * Sends event, merge, kart, transponder, grid and arrive-and-drive commands to the timing service
 * as typed requests. Each public method copies its parameters into the command's args object,
 * pairs it with that args type's static Command, and passes both to Query or CachedQuery,
 * returning that call's task of the matching Response type. Query is called with 20 as its last
 * argument. CachedQuery is used for the lookup lists: session types, merge types, tiebreaks,
 * unarchived point schemes and transponders. Each call builds its own args object, and no state is
 * kept between calls in this part of the class.
 */
using System;
using Newtonsoft.Json;
using WebSocket4Net;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Command;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto.Template;
using State = WebSocket4Net.WebSocketState;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        /// <summary>
        /// Creates a merge under the event given by eventId; data.EventId is not read here, so the
        /// id passed in is the one that counts. The four id lists are swapped for empty arrays when
        /// null, so the request never carries a null list for them. Unlike UpdateMerge, this also
        /// copies MultiEvent.
        /// </summary>
        public Task<AddMergeArgs.Response> AddMerge(int eventId, UpdateMergeParams data)
            => Query<AddMergeArgs, AddMergeArgs.Response>(AddMergeArgs.Command, new AddMergeArgs
            {
                EventId = eventId,
                MergeName = data.MergeName,
                MergeTypeId = data.MergeTypeId,
                MergeTiebreakId = data.MergeTiebreakId,
                TiebreakApplication = data.TiebreakApplication,
                MergeTiebreak2Id = data.MergeTiebreak2Id,
                Tiebreak2Application = data.Tiebreak2Application,
                MergeTiebreak3Id = data.MergeTiebreak3Id,
                Tiebreak3Application = data.Tiebreak3Application,
                MergeOption = data.MergeOption,
                MergeOn = data.MergeOn,
                QualifyingSessionIds = data.QualifyingSessionIds ?? new int[0],
                QualifyingMergeIds = data.QualifyingMergeIds ?? new int[0],
                SessionsToCount = data.SessionsToCount,
                HeatPointSchemeIds = data.HeatPointSchemeIds ?? new int[0],
                ChampPointSchemeIds = data.ChampPointSchemeIds ?? new int[0],
                ChampRound = data.ChampRound,
                ChampSessionTypeCode = data.ChampSessionTypeCode,
                GroupFilter = data.GroupFilter,
                HasQualifyingGroups = data.HasQualifyingGroups,
                NumberOfGroups = data.NumberOfGroups,
                ResultsBySubClass = data.ResultsBySubClass,
                ResultsByClass = data.ResultsByClass,
                BreakdownOption = data.BreakdownOption,
                PublishAsLeaderboard = data.PublishAsLeaderboard,
                PlaceNonStartersAtBack = data.PlaceNonStartersAtBack,
                MultiEvent = data.MultiEvent,
                DefaultBestLaptimeOption = data.DefaultBestLaptimeOption
            }, 20);


        /// <summary>
        /// Sends the full merge definition for mergeId, with the event id taken from data.EventId
        /// rather than a separate parameter. The same null-to-empty rule as AddMerge applies to the
        /// four id lists. MultiEvent is not copied into the update args.
        /// </summary>
        public Task<UpdateMergeArgs.Response> UpdateMerge(int mergeId, UpdateMergeParams data)
            => Query<UpdateMergeArgs, UpdateMergeArgs.Response>(UpdateMergeArgs.Command, new UpdateMergeArgs
            {
                MergeId = mergeId,
                EventId = data.EventId,
                MergeName = data.MergeName,
                MergeTypeId = data.MergeTypeId,
                MergeTiebreakId = data.MergeTiebreakId,
                TiebreakApplication = data.TiebreakApplication,
                MergeTiebreak2Id = data.MergeTiebreak2Id,
                Tiebreak2Application = data.Tiebreak2Application,
                MergeTiebreak3Id = data.MergeTiebreak3Id,
                Tiebreak3Application = data.Tiebreak3Application,
                MergeOption = data.MergeOption,
                MergeOn = data.MergeOn,
                QualifyingSessionIds = data.QualifyingSessionIds ?? new int[0],
                QualifyingMergeIds = data.QualifyingMergeIds ?? new int[0],
                SessionsToCount = data.SessionsToCount,
                HeatPointSchemeIds = data.HeatPointSchemeIds ?? new int[0],
                ChampPointSchemeIds = data.ChampPointSchemeIds ?? new int[0],
                ChampRound = data.ChampRound,
                ChampSessionTypeCode = data.ChampSessionTypeCode,
                GroupFilter = data.GroupFilter,
                HasQualifyingGroups = data.HasQualifyingGroups,
                NumberOfGroups = data.NumberOfGroups,
                ResultsBySubClass = data.ResultsBySubClass,
                ResultsByClass = data.ResultsByClass,
                BreakdownOption = data.BreakdownOption,
                PublishAsLeaderboard = data.PublishAsLeaderboard,
                PlaceNonStartersAtBack = data.PlaceNonStartersAtBack,
                DefaultBestLaptimeOption = data.DefaultBestLaptimeOption
            }, 20);


        /// <summary>
        /// Only the merge id is sent.
        /// </summary>
        public Task<DeleteMergeArgs.Response> DeleteMerge(int mergeId)
            => Query<DeleteMergeArgs, DeleteMergeArgs.Response>(DeleteMergeArgs.Command, new DeleteMergeArgs
            {
                MergeId = mergeId
            }, 20);


        /// <summary>
        /// The template args object and the optional booked-event import info are passed through as
        /// given. When bookedEvent is omitted, BookedEvent is sent as null.
        /// </summary>
        public Task<CreateEventArgs.Response> CreateEvent(string eventName, EventTemplateArgs eventTemplateArgs, ImportEventDetailsInfo bookedEvent = null)
            => Query<CreateEventArgs, CreateEventArgs.Response>(CreateEventArgs.Command, new CreateEventArgs
            {
                EventName = eventName,
                TemplateArgs = eventTemplateArgs,
                BookedEvent = bookedEvent
            }, 20);

        /// <summary>
        /// Wraps the import details in the command args unchanged; no other fields are set.
        /// </summary>
        public Task<CreateCompositeEventFromImportArgs.Response> CreateCompositeEventFromImport(ImportEventDetailsInfo importEventInfo)
             => Query<CreateCompositeEventFromImportArgs, CreateCompositeEventFromImportArgs.Response>(CreateCompositeEventFromImportArgs.Command, new CreateCompositeEventFromImportArgs
             {
                 EventInfo = importEventInfo
             }, 20);

        /// <summary>
        /// The templates array is sent as GroupEventInfos without copying or checking. A null or
        /// empty array goes out as it is.
        /// </summary>
        public Task<CreateCompositeEventArgs.Response> CreateCompositeEvent(string name, EventTemplateArgs[] templates)
             => Query<CreateCompositeEventArgs, CreateCompositeEventArgs.Response>(CreateCompositeEventArgs.Command, new CreateCompositeEventArgs
             {
                 Name = name,
                 GroupEventInfos = templates
             }, 20);


        /// <summary>
        /// Several parameters are renamed on the way: raceClassId becomes ClassId, eventStartTime
        /// becomes StartTime, and runDuration, a string, becomes DefaultRunDuration. The two
        /// TimeSpan values are sent as given. The booking id defaults to null and publishToWeb to
        /// false when the caller leaves them out.
        /// </summary>
        public Task<CreateArriveAndDriveArgs.Response> CreateArriveAndDrive(int trackId, int raceClassId,
            KartAssignmentType assignmentType, DateTime eventStartTime, bool runSeparateSessions, string runDuration,
            TimeSpan delayBetweenSessions, TimeSpan hideCompetitorsAfter, bool printResult, bool printLaptimes,
            string externalEventBookingId = null, bool publishToWeb = false)
            => Query<CreateArriveAndDriveArgs, CreateArriveAndDriveArgs.Response>(CreateArriveAndDriveArgs.Command, new CreateArriveAndDriveArgs
            {
                TrackId = trackId,
                ClassId = raceClassId,
                KartAssignmentType = assignmentType,
                StartTime = eventStartTime,
                RunSeparateSessions = runSeparateSessions,
                DefaultRunDuration = runDuration,
                DelayBetweenSessions = delayBetweenSessions,
                HideCompetitorsAfter = hideCompetitorsAfter,
                ExternalEventBookingId = externalEventBookingId,
                PrintResult = printResult,
                PrintLaptimes = printLaptimes,
                PublishToWeb = publishToWeb,
            }, 20);

        /// <summary>
        /// Creates an event with no sessions built from settings objects. kartAllocationType goes
        /// to KartAssignmentType, startTime to ScheduledStartTime, classSelections to ClassGroups
        /// and resultEventCode to ResultsEventCode. The trailing optional parameters default to
        /// null, null, false and null.
        /// </summary>
        public Task<CreateEmptyEventArgs.Response> CreateEmptyEvent(int trackId,
                                                                     int promoterId,
                                                                     string eventName,
                                                                     KartAssignmentType kartAllocationType,
                                                                     bool retainKartAcrossSessions,
                                                                     DateTime startTime,
                                                                     ClassGroupInfo[] classSelections,
                                                                     string externalEventBookingId = null,
                                                                     short? champRoundNumber = null,
                                                                     bool publishResults = false,
                                                                     string resultEventCode = null)
            => Query<CreateEmptyEventArgs, CreateEmptyEventArgs.Response>(CreateEmptyEventArgs.Command, new CreateEmptyEventArgs
            {
                TrackId = trackId,
                PromoterId = promoterId,
                EventName = eventName,
                ScheduledStartTime = startTime,
                KartAssignmentType = kartAllocationType,
                RetainKartAcrossSessions = retainKartAcrossSessions,
                ClassGroups = classSelections,
                ExternalEventBookingId = externalEventBookingId,
                ChampRoundNumber = champRoundNumber,
                PublishResults = publishResults,
                ResultsEventCode = resultEventCode
            }, 20);

        /// <summary>
        /// endTime is nullable and goes to ScheduledEndTime, so an open-ended event can be
        /// requested. The three SessionSettingsInfo objects are forwarded whole rather than
        /// flattened as in CreateGrandPrix. eventImportId defaults to null.
        /// </summary>
        public Task<CreateEnduranceArgs.Response> CreateEndurance(int trackId, int raceClassId,
                                                                   string eventName,
                                                                   KartAssignmentType kartAllocationType,
                                                                   bool retainKartAcrossSessions,
                                                                   DateTime startTime,
                                                                   DateTime? endTime,
                                                                   SessionSettingsInfo practiceSettings,
                                                                   SessionSettingsInfo qualifyingSettings,
                                                                   SessionSettingsInfo raceSettings,
                                                                   int numberOfGroups,
                                                                   int numberOfCompetitors,
                                                                   int numberOfKarts,
                                                                   string externalEventBookingId,
                                                                   Guid? eventImportId = null)
            => Query<CreateEnduranceArgs, CreateEnduranceArgs.Response>(CreateEnduranceArgs.Command, new CreateEnduranceArgs
            {
                TrackId = trackId,
                RaceClassId = raceClassId,
                EventName = eventName,
                ScheduledStartTime = startTime,
                ScheduledEndTime = endTime,
                KartAssignmentType = kartAllocationType,
                NumberOfGroups = numberOfGroups,
                NumberOfCompetitors = numberOfCompetitors,
                RetainKartAcrossSessions = retainKartAcrossSessions,
                PracticeSettings = practiceSettings,
                QualifyingSettings = qualifyingSettings,
                RaceSettings = raceSettings,
                NumberOfKarts = numberOfKarts,
                ExternalEventBookingId = externalEventBookingId,
                EventImportId = eventImportId
            }, 20);

        /// <summary>
        /// Unlike the other creators, this flattens three nested settings objects (practice, heat,
        /// final) into flat fields on one args object. Any of the three, or their inner Settings,
        /// may be null, and each field then falls back to its own default. publishResults stays
        /// null unless the caller passes a value.
        /// </summary>
        public Task<CreateGrandPrixArgs.Response> CreateGrandPrix(
                                                                   string eventName,
                                                                   DateTime startTime,
                                                                   int trackId,
                                                                   int raceClassId,
                                                                   int championshipId,
                                                                   short roundNumber,
                                                                   int numberOfCompetitors,
                                                                   KartAssignmentType kartAssignmentTypeId,
                                                                   bool retainKartAcrossSessions,
                                                                   NumberDisplayMode numberDisplayMode,
                                                                   bool? useTxMap,
                                                                   GrandPrixPracticeSettings practiceSettings,
                                                                   GrandPrixHeatSettings heatSettings,
                                                                   GrandPrixFinalSettings finalSettings,
                                                                   string externalEventBookingId,
                                                                   Guid? eventImportId,
                                                                   bool? publishResults = null)
        {
            // The command is read into a local so that the later Query call stays short.
            var command = CreateGrandPrixArgs.Command;
            // The fallbacks differ by field, so check each before changing one. Counts and maxima
            // fall back to 0, but result-sheet counts fall back to 1. Heat grid and heat
            // competitor-result counts fall back to 0, while the final ones fall back to 1.
            // PracticeDuration becomes null when missing, but the heat, quarter-final, semi-final
            // and final durations become an empty string when their settings object is null. For
            // example, with heatSettings null: HeatsPerDriver is 0, MaxPerHeat is 0, HeatPointsId
            // is 0, HeatDuration is an empty string, NumHeatResults is 1, NumHeatGrids is 0 and
            // HeatChampPointsId is null. If heatSettings.Settings exists but its Duration is null,
            // HeatDuration is null rather than empty.
            var args = new CreateGrandPrixArgs()
            {
                EventName = eventName,
                ScheduledStartTime = startTime,
                TrackId = trackId,
                RaceClassId = raceClassId,
                ChampionshipId = championshipId,
                RoundNumber = roundNumber,
                KartAssignmentTypeId = kartAssignmentTypeId,
                RetainKartAcrossSessions = retainKartAcrossSessions,
                NumberDisplayMode = numberDisplayMode,
                UseTransponderMap = useTxMap,

                NumberOfCompetitors = numberOfCompetitors,
                PracticeDuration = practiceSettings?.Settings?.Duration,
                MaxPerPractice = practiceSettings?.MaxPerPractice ?? 0,

                HeatsPerDriver = heatSettings?.HeatsPerDriver ?? 0,
                MaxPerHeat = heatSettings?.MaxOnGrid ?? 0,
                HeatPointsId = heatSettings?.HeatPointsId ?? 0,
                HeatDuration = heatSettings?.Settings == null ? string.Empty : heatSettings.Settings.Duration,
                NumHeatResults = heatSettings?.Settings?.ResultSheetsToprint ?? 1,
                NumHeatGrids = heatSettings?.Settings?.GridSheetsToPrint ?? 0,
                NumHeatCompetitorResults = heatSettings?.Settings?.CompetitorResultsToPrint ?? 0,

                NumberOfQuarterFinals = finalSettings?.NumberOfQuarterFinals ?? 0,
                MaxPerQuarterFinal = finalSettings?.MaxPerQuarterFinal ?? 0,
                QuarterFinalDuration = finalSettings == null ? string.Empty : finalSettings.QuarterFinalDuration,

                NumberOfSemiFinals = finalSettings?.NumberOfSemiFinals ?? 0,
                MaxPerSemiFinal = finalSettings?.MaxPerSemiFinal ?? 0,
                SemiFinalDuration = finalSettings == null ? string.Empty : finalSettings.SemiFinalDuration,

                NumberOfFinals = finalSettings?.NumberOfFinals ?? 0,
                MaxPerFinal = finalSettings?.MaxPerFinal ?? 0,
                FinalGridCalculation = finalSettings?.FinalGridCalculationType,
                FinalDuration = finalSettings == null ? string.Empty : finalSettings.FinalDuration,
                NumFinalResults = finalSettings?.Settings?.ResultSheetsToprint ?? 1,
                NumFinalGrids = finalSettings?.Settings?.GridSheetsToPrint ?? 1,
                NumFinalCompetitorResults = finalSettings?.Settings?.CompetitorResultsToPrint ?? 1,

                ExternalEventBookingId = externalEventBookingId,
                EventImportId = eventImportId,
                PublishResults = publishResults,

                HeatChampPointsId = heatSettings?.ChampPointsId,
                QuarterFinalChampPointsId = finalSettings?.QuarterFinalChampPointsId,
                SemiFinalChampPointsId = finalSettings?.SemiFinalChampPointsId,
                FinalChampPointsId = finalSettings?.FinalChampPointsId
            };

            // Uses the same last argument of 20 as the expression-bodied commands.
            return Query<CreateGrandPrixArgs, CreateGrandPrixArgs.Response>(command, args, 20);
        }

        /// <summary>
        /// Sends every event field at once; this method cannot leave any field out, so callers must
        /// pass the current values for anything they do not mean to change. Some names change on
        /// the way: retainKart becomes RetainKartAcrossSessions, headerImage becomes
        /// EventReportImageFullName and footerImage becomes EventReportFooterImage. In the
        /// signature, qualifyingSessionPercentageThreshold comes before publishNotifications, so
        /// positional callers must keep that order.
        /// </summary>
        public Task<UpdateEventArgs.Response> UpdateEvent(int eventId, string newName, DateTime newDate,
                                                           DateTime newEndDate, int promoterId, int trackId,
                                                           bool isTeamEvent, bool publishResultToWeb,
                                                           string resultsEventCode, KartAssignmentType kartAssignmentType,
                                                           bool retainKart, bool useTransponderMap, EventOfficialInfo[] officials,
                                                           string headerImage, string footerImage, bool showInWebsiteEventList,
                                                           EventCompetitorType competitorType, TimingSource primaryTimingSource,
                                                           NumberDisplayMode numberDisplayMode, string ukartEventId,
                                                           bool publishScheduledStartTimes, double qualifyingSessionPercentageThreshold,
                                                           bool publishNotifications, bool publishSessionRunningTime)
            => Query<UpdateEventArgs, UpdateEventArgs.Response>(UpdateEventArgs.Command, new UpdateEventArgs
            {
                EventId = eventId,
                NewName = newName,
                NewDate = newDate,
                NewEndDate = newEndDate,
                PromoterId = promoterId,
                TrackId = trackId,
                IsTeamEvent = isTeamEvent,
                PublishResultToWeb = publishResultToWeb,
                ResultsEventCode = resultsEventCode,
                KartAssignmentType = kartAssignmentType,
                RetainKartAcrossSessions = retainKart,
                UseTransponderMap = useTransponderMap,
                Officials = officials,
                EventReportImageFullName = headerImage,
                EventReportFooterImage = footerImage,
                ShowInWebsiteEventList = showInWebsiteEventList,
                CompetitorType = competitorType,
                PrimaryTimingSource = primaryTimingSource,
                NumberDisplayMode = numberDisplayMode,
                UkartEventId = ukartEventId,
                PublishScheduledStartTimes = publishScheduledStartTimes,
                PublishNotifications = publishNotifications,
                QualifyingSessionPercentageThreshold = qualifyingSessionPercentageThreshold,
                PublishSessionRunningTime = publishSessionRunningTime
            }, 20);

        /// <summary>
        /// Only the event id is sent.
        /// </summary>
        public Task<DeleteEventArgs.Response> DeleteEvent(int eventId)
            => Query<DeleteEventArgs, DeleteEventArgs.Response>(DeleteEventArgs.Command, new DeleteEventArgs
            {
                EventId = eventId
            }, 20);

        /// <summary>
        /// Goes through CachedQuery with false in the slot that GetTransponders fills with its
        /// forceRefresh flag, so callers cannot ask for a refresh of this list.
        /// </summary>
        public Task<GetSessionTypesArgs.Response> GetSessionTypes()
            => CachedQuery<GetSessionTypesArgs, GetSessionTypesArgs.Response>(GetSessionTypesArgs.Command, new GetSessionTypesArgs(), false);

        /// <summary>
        /// Merge types use the same CachedQuery pattern, with false in the refresh slot, as session
        /// types.
        /// </summary>
        public Task<GetMergeTypesArgs.Response> GetMergeTypes()
            => CachedQuery<GetMergeTypesArgs, GetMergeTypesArgs.Response>(GetMergeTypesArgs.Command, new GetMergeTypesArgs(), false);

        /// <summary>
        /// Tiebreak options are also fetched through CachedQuery with false in the refresh slot.
        /// </summary>
        public Task<GetMergeTiebreaksArgs.Response> GetMergeTiebreaks()
            => CachedQuery<GetMergeTiebreaksArgs, GetMergeTiebreaksArgs.Response>(GetMergeTiebreaksArgs.Command, new GetMergeTiebreaksArgs(), false);

        /// <summary>
        /// The result depends on showArchived. The archived-inclusive list always goes through
        /// Query, while the default list is served through CachedQuery.
        /// </summary>
        public Task<GetPointSchemesArgs.Response> GetPointSchemes(bool showArchived)
        {
            // The same args object is used on both paths, so ShowArchived is sent in either case.
            var args = new GetPointSchemesArgs
            {
                ShowArchived = showArchived
            };
            // When showArchived is true, Query is called with 20. When it is false, CachedQuery is
            // called with false in its refresh slot.
            return showArchived
                 ? Query<GetPointSchemesArgs, GetPointSchemesArgs.Response>(GetPointSchemesArgs.Command, args, 20)
                 : CachedQuery<GetPointSchemesArgs, GetPointSchemesArgs.Response>(GetPointSchemesArgs.Command, args, false);
        }

        /// <summary>
        /// Kart lists are not cached; every call sends a fresh Query with both filter flags.
        /// </summary>
        public Task<GetKartsArgs.Response> GetKarts(bool showArchived, bool showUnavailable)
          => Query<GetKartsArgs, GetKartsArgs.Response>(GetKartsArgs.Command, new GetKartsArgs
          {
              ShowArchived = showArchived,
              ShowUnavailable = showUnavailable
          }, 20);

        /// <summary>
        /// Fetches a single kart by id through Query.
        /// </summary>
        public Task<GetKartArgs.Response> GetKart(int kartId)
          => Query<GetKartArgs, GetKartArgs.Response>(GetKartArgs.Command, new GetKartArgs
          {
              KartId = kartId
          }, 20);

        /// <summary>
        /// name and number become NewName and NewNumber. The kart number is a string, while
        /// transponderNumber is an int.
        /// </summary>
        public Task<AddKartArgs.Response> AddKart(string name, string number, int raceClassId,
                                                               string chassisNumber, string engineNumber, int transponderNumber,
                                                               bool isAvailable)
          => Query<AddKartArgs, AddKartArgs.Response>(AddKartArgs.Command, new AddKartArgs
          {
              NewName = name,
              NewNumber = number,
              RaceClassId = raceClassId,
              ChassisNumber = chassisNumber,
              EngineNumber = engineNumber,
              TransponderNumber = transponderNumber,
              IsAvailable = isAvailable
          }, 20);

        /// <summary>
        /// Unlike the other cached lookups, the caller's forceRefresh flag is passed to
        /// CachedQuery.
        /// </summary>
        public Task<GetTranspondersArgs.Response> GetTransponders(bool forceRefresh)
            => CachedQuery<GetTranspondersArgs, GetTranspondersArgs.Response>(GetTranspondersArgs.Command, new GetTranspondersArgs(), forceRefresh);

        /// <summary>
        /// Sends the caller's whole array in one command, unlike SaveTransponder, which sends a
        /// single id and long-number pair.
        /// </summary>
        public Task<SaveTranspondersArgs.Response> SaveTransponders(TransponderInfo[] transponders)
            => Query<SaveTranspondersArgs, SaveTranspondersArgs.Response>(SaveTranspondersArgs.Command, new SaveTranspondersArgs
            {
                Transponders = transponders
            }, 20);

        /// <summary>
        /// Sends one transponder id with the int to store as its LongNumber.
        /// </summary>
        public Task<SaveTransponderArgs.Response> SaveTransponder(int transponderId, int longNumber)
            => Query<SaveTransponderArgs, SaveTransponderArgs.Response>(SaveTransponderArgs.Command, new SaveTransponderArgs
            {
                TransponderId = transponderId,
                LongNumber = longNumber,
            }, 20);

        /// <summary>
        /// The args object carries no fields; only the command identifies the request.
        /// </summary>
        public Task<ExportTranspondersArgs.Response> ExportTransponders()
            => Query<ExportTranspondersArgs, ExportTranspondersArgs.Response>(ExportTranspondersArgs.Command, new ExportTranspondersArgs(), 20);

        /// <summary>
        /// Not cached, unlike GetTransponders; each call sends a fresh Query.
        /// </summary>
        public Task<GetTransponderMapArgs.Response> GetTransponderMap()
            => Query<GetTransponderMapArgs, GetTransponderMapArgs.Response>(GetTransponderMapArgs.Command, new GetTransponderMapArgs(), 20);

        /// <summary>
        /// Links a kart, identified by its number as a string rather than by a kart id, to the
        /// given transponder id.
        /// </summary>
        public Task<UpdateTransponderMapArgs.Response> UpdateTransponderMap(string kartNumber, int transponderId)
            => Query<UpdateTransponderMapArgs, UpdateTransponderMapArgs.Response>(UpdateTransponderMapArgs.Command, new UpdateTransponderMapArgs
            {
                KartNumber = kartNumber,
                TransponderId = transponderId
            }, 20);

        /// <summary>
        /// Sends all kart fields, including notes and the archived and available flags, so leaving
        /// a value unchanged means passing the current value. newName and newNumber go to NewName
        /// and NewNumber.
        /// </summary>
        public Task<UpdateKartArgs.Response> UpdateKart(int kartId, string newName, string newNumber, int raceClassId,
                                                                  string chassisNumber, string engineNumber, int transponderNumber,
                                                                  string notes, bool archived, bool isAvailable)
          => Query<UpdateKartArgs, UpdateKartArgs.Response>(UpdateKartArgs.Command, new UpdateKartArgs
          {
              KartId = kartId,
              NewName = newName,
              NewNumber = newNumber,
              RaceClassId = raceClassId,
              ChassisNumber = chassisNumber,
              EngineNumber = engineNumber,
              TransponderNumber = transponderNumber,
              Notes = notes,
              Archived = archived,
              IsAvailable = isAvailable
          }, 20);

        /// <summary>
        /// Another field-less command; its args object is empty and the command alone names the
        /// request.
        /// </summary>
        public Task<ResynchronizeLoopsArgs.Response> ResynchronizeLoops()
            => Query<ResynchronizeLoopsArgs, ResynchronizeLoopsArgs.Response>(ResynchronizeLoopsArgs.Command, new ResynchronizeLoopsArgs(), 20);
        /// <summary>
        /// Same shape as ResynchronizeLoops, but with the displays command.
        /// </summary>
        public Task<ResynchronizeDisplaysArgs.Response> ResynchronizeDisplays()
            => Query<ResynchronizeDisplaysArgs, ResynchronizeDisplaysArgs.Response>(ResynchronizeDisplaysArgs.Command, new ResynchronizeDisplaysArgs(), 20);
        /// <summary>
        /// Also sends an empty args object; any sector count comes back in the Response.
        /// </summary>
        public Task<GetNumberOfSectorsArgs.Response> GetNumberOfSectors()
            => Query<GetNumberOfSectorsArgs, GetNumberOfSectorsArgs.Response>(GetNumberOfSectorsArgs.Command, new GetNumberOfSectorsArgs(), 20);


        /// <summary>
        /// Only the session id is sent.
        /// </summary>
        public Task<ClearSessionGridArgs.Response> ClearSessionGrid(int sessionId)
            => Query<ClearSessionGridArgs, ClearSessionGridArgs.Response>(ClearSessionGridArgs.Command, new ClearSessionGridArgs
            {
                SessionId = sessionId
            }, 20);

        /// <summary>
        /// Both competitors are identified by race competitor id within the given session.
        /// insertPosition is forwarded as given to say where the moved competitor goes relative to
        /// the target.
        /// </summary>
        public Task<UpdateGridPositionArgs.Response> UpdateGridPosition(int sessionId, int raceCompetitorIdToMove, int targetRaceCompetitorId,
        InsertPositionInfo insertPosition)
            => Query<UpdateGridPositionArgs, UpdateGridPositionArgs.Response>(UpdateGridPositionArgs.Command, new UpdateGridPositionArgs
            {
                SessionId = sessionId,
                RaceCompetitorIdToMove = raceCompetitorIdToMove,
                TargetRaceCompetitorId = targetRaceCompetitorId,
                InsertPosition = insertPosition,
            }, 20);

        /// <summary>
        /// The session booking array is sent as Sessions, together with the event id and the
        /// competitor's name.
        /// </summary>
        public Task<RegisterArriveAndDriveArgs.Response> RegisterArriveAndDrive(
            int eventId, string competitorName, RegisterArriveAndDriveArgs.SessionBookingInfo[] sessionBookings)
            => Query<RegisterArriveAndDriveArgs, RegisterArriveAndDriveArgs.Response>(RegisterArriveAndDriveArgs.Command, new RegisterArriveAndDriveArgs
            {
                EventId = eventId,
                CompetitorName = competitorName,
                Sessions = sessionBookings
            }, 20);

        /// <summary>
        /// Only the event id is sent; this pairs with CreateArriveAndDrive and
        /// RegisterArriveAndDrive, which use the same kind of event.
        /// </summary>
        public Task<StartArriveAndDriveArgs.Response> StartArriveAndDrive(int eventId)
            => Query<StartArriveAndDriveArgs, StartArriveAndDriveArgs.Response>(StartArriveAndDriveArgs.Command, new StartArriveAndDriveArgs
            {
                EventId = eventId
            }, 20);

    }
}
