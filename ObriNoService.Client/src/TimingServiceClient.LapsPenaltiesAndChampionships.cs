/*
 * Exposes lap, penalty, queue, setting and championship operations of the timing service client as
 * typed asynchronous calls. Each method copies its parameters into a matching Args request object
 * and passes it, with that type's static Command, to the shared Query helper. The helper's task
 * comes back typed to the nested Response. The three lookup-list methods take no input and call
 * CachedQuery with false instead. No method here awaits, validates or transforms anything, so any
 * checking, state and call-order rules sit in those helpers and in whatever handles each command.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Export;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        #region IHomeCommands implementation

        /// <summary>
        /// Sends the stop-arrive-and-drive command for one event; the request carries only the
        /// event id, with no session or competitor.
        /// </summary>
        public Task<StopArriveAndDriveArgs.Response> StopArriveAndDrive(int eventId)
        {
            var args = new StopArriveAndDriveArgs
            {
                EventId = eventId
            };
            // Query's task is returned directly, with no async wrapper, so awaiting and error
            // handling are left to the caller; every Query call in this file passes the same 20.
            return Query<StopArriveAndDriveArgs, StopArriveAndDriveArgs.Response>(StopArriveAndDriveArgs.Command, args, 20);
        }

        #endregion

        #region IKartingSessionCommands implementation

        /// <summary>
        /// Ends one competitor's run in a session. The sessionId and raceCompetitorId pair
        /// identifies the run, and printCompetitorResult is forwarded unchanged as a flag.
        /// </summary>
        public Task<EndRunArgs.Response> EndRun(int sessionId, int raceCompetitorId, bool printCompetitorResult)
        {
            var args = new EndRunArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                PrintCompetitorResult = printCompetitorResult
            };
            return Query<EndRunArgs, EndRunArgs.Response>(EndRunArgs.Command, args, 20);
        }

        /// <summary>
        /// Asks for the kart assignment history of a whole session, keyed only by sessionId.
        /// </summary>
        public Task<GetKartAssignmentHistoryArgs.Response> GetKartAssignmentHistory(int sessionId)
        {
            var args = new GetKartAssignmentHistoryArgs
            {
                SessionId = sessionId
            };
            return Query<GetKartAssignmentHistoryArgs, GetKartAssignmentHistoryArgs.Response>(GetKartAssignmentHistoryArgs.Command, args, 20);
        }

        #endregion

        #region IQueueCommands implementation

        /// <summary>
        /// Adds an event competitor to the queue of the given event, tied to a booking.
        /// </summary>
        public Task<AddCompetitorToQueueArgs.Response> AddCompetitorToQueue(int eventId, int eventCompetitorId, int bookingId)
        {
            // The bookingId parameter is stored as BookedSessionId; the client does no conversion,
            // so callers must pass the id the command expects in that field.
            var args = new AddCompetitorToQueueArgs
            {
                EventId = eventId,
                EventCompetitorId = eventCompetitorId,
                BookedSessionId = bookingId
            };
            return Query<AddCompetitorToQueueArgs, AddCompetitorToQueueArgs.Response>(AddCompetitorToQueueArgs.Command, args, 20);
        }

        /// <summary>
        /// Reads the competitor queue of one event.
        /// </summary>
        public Task<GetQueuedCompetitorsArgs.Response> GetQueuedCompetitors(int eventId)
        {
            var args = new GetQueuedCompetitorsArgs
            {
                EventId = eventId
            };
            return Query<GetQueuedCompetitorsArgs, GetQueuedCompetitorsArgs.Response>(GetQueuedCompetitorsArgs.Command, args, 20);
        }

        #endregion

        #region IResultCommands implementation

        /// <summary>
        /// Changes the recorded run duration of one competitor in one session.
        /// </summary>
        public Task<UpdateRunDurationArgs.Response> UpdateRunDuration(int sessionId, int raceCompetitorId, string runDuration)
        {
            // runDuration is sent as the raw string given, with no parsing or format check here,
            // so a malformed or null value is passed through as is.
            var args = new UpdateRunDurationArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                Duration = runDuration
            };
            return Query<UpdateRunDurationArgs, UpdateRunDurationArgs.Response>(UpdateRunDurationArgs.Command, args, 20);
        }

        public Task<GetLeaderboardArgs.Response> GetLeaderboard(int eventId)
        {
            var args = new GetLeaderboardArgs
            {
                EventId = eventId
            };
            return Query<GetLeaderboardArgs, GetLeaderboardArgs.Response>(GetLeaderboardArgs.Command, args, 20);
        }

        #endregion

        #region ISettingCommands implementation

        /// <summary>
        /// Requests every setting at once; the args object has no fields set, so each call sends an
        /// identical request, yet it uses Query rather than CachedQuery.
        /// </summary>
        public Task<GetAllSettingsArgs.Response> GetAllSettings()
        {
            var args = new GetAllSettingsArgs();
            return Query<GetAllSettingsArgs, GetAllSettingsArgs.Response>(GetAllSettingsArgs.Command, args, 20);
        }

        /// <summary>
        /// Saves one timing setting: the TimingSettingKey enum chooses the setting, and the value
        /// is always sent as a string, so callers turn numbers or flags into text before calling.
        /// </summary>
        public Task<SaveTimingSettingArgs.Response> SaveTimingSetting(TimingSettingKey key, string value)
        {
            var args = new SaveTimingSettingArgs
            {
                Key = key,
                Value = value
            };
            return Query<SaveTimingSettingArgs, SaveTimingSettingArgs.Response>(SaveTimingSettingArgs.Command, args, 20);
        }

        #endregion

        #region IModuleCommands implementation

        /// <summary>
        /// Reads the grid tiebreak options. It takes no input and calls CachedQuery with false
        /// rather than Query, and passes no 20; GetGridTypes and GetPenaltyTypes follow the same
        /// pattern.
        /// </summary>
        public Task<GetGridTiebreaksArgs.Response> GetGridTiebreaks()
        {
            var args = new GetGridTiebreaksArgs();

            // The false argument is the same in all three CachedQuery calls in this file.
            return CachedQuery<GetGridTiebreaksArgs, GetGridTiebreaksArgs.Response>(GetGridTiebreaksArgs.Command, args, false);
        }

        /// <summary>
        /// Reads the grid types through the same parameterless CachedQuery pattern as
        /// GetGridTiebreaks.
        /// </summary>
        public Task<GetGridTypesArgs.Response> GetGridTypes()
        {
            var args = new GetGridTypesArgs();

            return CachedQuery<GetGridTypesArgs, GetGridTypesArgs.Response>(GetGridTypesArgs.Command, args, false);
        }

        #endregion

        #region ICompetitorCommands implementation

        /// <summary>
        /// Reads the status of a single race competitor, keyed only by raceCompetitorId.
        /// </summary>
        public Task<GetCompetitorStatusArgs.Response> GetCompetitorStatus(int raceCompetitorId)
        {
            var args = new GetCompetitorStatusArgs
            {
                RaceCompetitorId = raceCompetitorId
            };
            return Query<GetCompetitorStatusArgs, GetCompetitorStatusArgs.Response>(GetCompetitorStatusArgs.Command, args, 20);
        }

        /// <summary>
        /// Sets a competitor's status from a free-form string. No check against known values
        /// happens on the client, and the request uses the same raceCompetitorId key as
        /// GetCompetitorStatus.
        /// </summary>
        public Task<SetCompetitorStatusArgs.Response> SetCompetitorStatus(int raceCompetitorId, string newStatus)
        {
            var args = new SetCompetitorStatusArgs
            {
                RaceCompetitorId = raceCompetitorId,
                NewStatus = newStatus
            };
            return Query<SetCompetitorStatusArgs, SetCompetitorStatusArgs.Response>(SetCompetitorStatusArgs.Command, args, 20);
        }
        #endregion

        #region ILapCommands implementation

        /// <summary>
        /// Stores a lap adjustment for a race competitor as a short, so the value must lie between
        /// -32768 and 32767. Unlike most lap calls here, the request names no session.
        /// </summary>
        public Task<UpdateLapAdjustmentArgs.Response> UpdateLapAdjustment(int raceCompetitorId, short lapAdjustment)
        {
            var args = new UpdateLapAdjustmentArgs
            {
                RaceCompetitorId = raceCompetitorId,
                LapAdjustment = lapAdjustment
            };
            return Query<UpdateLapAdjustmentArgs, UpdateLapAdjustmentArgs.Response>(UpdateLapAdjustmentArgs.Command, args, 20);
        }

        /// <summary>
        /// Lists the laps of one competitor within one session; both ids go into the request.
        /// </summary>
        public Task<GetLapsForCompetitorArgs.Response> GetLapsForCompetitor(int sessionId, int raceCompetitorId)
        {
            var args = new GetLapsForCompetitorArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId
            };
            return Query<GetLapsForCompetitorArgs, GetLapsForCompetitorArgs.Response>(GetLapsForCompetitorArgs.Command, args, 20);
        }

        #endregion

        #region IPenaltyCommands implementation

        /// <summary>
        /// Reads the penalty types through the parameterless CachedQuery pattern shared with the
        /// grid lookups.
        /// </summary>
        public Task<GetPenaltyTypesArgs.Response> GetPenaltyTypes()
        {
            var args = new GetPenaltyTypesArgs();

            return CachedQuery<GetPenaltyTypesArgs, GetPenaltyTypesArgs.Response>(GetPenaltyTypesArgs.Command, args, false);
        }

        /// <summary>
        /// Lists the penalties recorded for one competitor in one session.
        /// </summary>
        public Task<GetCompetitorPenaltiesArgs.Response> GetCompetitorPenalties(int sessionId, int raceCompetitorId)
        {
            var args = new GetCompetitorPenaltiesArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId
            };
            return Query<GetCompetitorPenaltiesArgs, GetCompetitorPenaltiesArgs.Response>(GetCompetitorPenaltiesArgs.Command, args, 20);
        }

        /// <summary>
        /// Adds a penalty to one competitor in a session. penaltyType is passed as a whole
        /// PenaltyTypeInfo object rather than an id, penaltyValue is a float and comment is free
        /// text. applyToChamp and champPenalty are separate fields, so champPenalty is sent even
        /// when applyToChamp is false.
        /// </summary>
        public Task<AddPenaltyArgs.Response> AddPenalty(int sessionId, int raceCompetitorId, PenaltyTypeInfo penaltyType, float penaltyValue, string comment, bool applyToChamp, int champPenalty)
        {
            var args = new AddPenaltyArgs()
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                PenaltyType = penaltyType,
                PenaltyValue = penaltyValue,
                Comment = comment,
                ApplyToChamp = applyToChamp,
                ChampPenalty = champPenalty
            };
            return Query<AddPenaltyArgs, AddPenaltyArgs.Response>(AddPenaltyArgs.Command, args, 20);
        }

        /// <summary>
        /// Removes one penalty by penaltyId; the session and competitor ids are sent alongside it
        /// in the same request.
        /// </summary>
        public Task<RemovePenaltyArgs.Response> RemovePenalty(int sessionId, int raceCompetitorId, int penaltyId)
        {
            var args = new RemovePenaltyArgs()
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                PenaltyId = penaltyId
            };
            return Query<RemovePenaltyArgs, RemovePenaltyArgs.Response>(RemovePenaltyArgs.Command, args, 20);
        }

        #endregion

        #region ILapEditCommands implementation

        /// <summary>
        /// Splits the lap recorded by one passing. The lapPassingId parameter becomes PassingId and
        /// is a long, unlike the int session and competitor ids. splitInto is not checked here, so
        /// values such as zero, one or negative numbers reach the command as given.
        /// </summary>
        public Task<SplitLapArgs.Response> SplitLap(int sessionId, int raceCompetitorId, long lapPassingId, int splitInto)
        {
            var args = new SplitLapArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                PassingId = lapPassingId,
                SplitInto = splitInto
            };
            return Query<SplitLapArgs, SplitLapArgs.Response>(SplitLapArgs.Command, args, 20);
        }

        /// <summary>
        /// Sets a new LapStatus on a single passing of one competitor; UpdateMultipleLapStates
        /// sends one status for many passings and carries no competitor id.
        /// </summary>
        public Task<UpdatePassingStatusArgs.Response> UpdatePassingStatus(int sessionId, int raceCompetitorId, long lapPassingId, LapStatus newStatus)
        {
            var args = new UpdatePassingStatusArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                PassingId = lapPassingId,
                NewStatus = newStatus
            };
            return Query<UpdatePassingStatusArgs, UpdatePassingStatusArgs.Response>(UpdatePassingStatusArgs.Command, args, 20);
        }

        /// <summary>
        /// Applies one LapStatus to every passing id in the array within a session. The array is
        /// forwarded as given, so duplicates, an empty array or null are not filtered here.
        /// </summary>
        public Task<UpdateMultipleLapStatesArgs.Response> UpdateMultipleLapStates(int sessionId, long[] lapPassingIds, LapStatus newStatus)
        {
            var args = new UpdateMultipleLapStatesArgs
            {
                SessionId = sessionId,
                LapPassingIds = lapPassingIds,
                NewStatus = newStatus
            };
            return Query<UpdateMultipleLapStatesArgs, UpdateMultipleLapStatesArgs.Response>(UpdateMultipleLapStatesArgs.Command, args, 20);
        }

        /// <summary>
        /// Disallows the lap times of the listed passings in a session; the passing-id array is
        /// forwarded without any check for null, empty or repeated entries.
        /// </summary>
        public Task<DisallowLapTimesArgs.Response> DisallowLapTimes(int sessionId, long[] lapPassingIds)
        {
            var args = new DisallowLapTimesArgs
            {
                SessionId = sessionId,
                LapPassingIds = lapPassingIds
            };
            return Query<DisallowLapTimesArgs, DisallowLapTimesArgs.Response>(DisallowLapTimesArgs.Command, args, 20);
        }

        /// <summary>
        /// Sends the same sessionId and passing-id array shape as DisallowLapTimes, but under its
        /// own command.
        /// </summary>
        public Task<AllowLapTimesArgs.Response> AllowLapTimes(int sessionId, long[] lapPassingIds)
        {
            var args = new AllowLapTimesArgs
            {
                SessionId = sessionId,
                LapPassingIds = lapPassingIds
            };
            return Query<AllowLapTimesArgs, AllowLapTimesArgs.Response>(AllowLapTimesArgs.Command, args, 20);
        }

        /// <summary>
        /// Marks a passing as the first lap of a session; only the session and passing ids are
        /// sent, with no competitor id.
        /// </summary>
        public Task<SetFirstLapArgs.Response> SetFirstLap(int sessionId, long passingId)
        {
            var args = new SetFirstLapArgs
            {
                SessionId = sessionId,
                PassingId = passingId
            };
            return Query<SetFirstLapArgs, SetFirstLapArgs.Response>(SetFirstLapArgs.Command, args, 20);
        }

        /// <summary>
        /// Uses the same session-and-passing request shape as SetFirstLap, sent under the
        /// first-finisher command.
        /// </summary>
        public Task<SetFirstFinisherArgs.Response> SetFirstFinisher(int sessionId, long passingId)
        {
            var args = new SetFirstFinisherArgs
            {
                SessionId = sessionId,
                PassingId = passingId
            };
            return Query<SetFirstFinisherArgs, SetFirstFinisherArgs.Response>(SetFirstFinisherArgs.Command, args, 20);
        }

        /// <summary>
        /// Reads the laps of a whole session; GetLapsForCompetitor narrows this by also sending a
        /// raceCompetitorId.
        /// </summary>
        public Task<GetLapsArgs.Response> GetLaps(int sessionId)
        {
            var args = new GetLapsArgs
            {
                SessionId = sessionId
            };
            return Query<GetLapsArgs, GetLapsArgs.Response>(GetLapsArgs.Command, args, 20);
        }

        /// <summary>
        /// Reads the pit stops for one session.
        /// </summary>
        public Task<GetSessionPitstopsArgs.Response> GetSessionPitstops(int sessionId)
        {
            var args = new GetSessionPitstopsArgs
            {
                SessionId = sessionId
            };
            return Query<GetSessionPitstopsArgs, GetSessionPitstopsArgs.Response>(GetSessionPitstopsArgs.Command, args, 20);
        }

        #endregion

        #region IChampionshipCommands implementation

        /// <summary>
        /// Reads a championship table, with showAllCompetitors passed through as a flag in the
        /// request.
        /// </summary>
        public Task<GetChampionshipTableArgs.Response> GetChampionshipTable(int championshipId, bool showAllCompetitors)
        {
            var args = new GetChampionshipTableArgs
            {
                ChampionshipId = championshipId,
                ShowAllCompetitors = showAllCompetitors
            };

            return Query<GetChampionshipTableArgs, GetChampionshipTableArgs.Response>(GetChampionshipTableArgs.Command, args, 20);
        }

        /// <summary>
        /// Requests an Excel export of a championship table; the compress parameter is stored as
        /// CompressedView.
        /// </summary>
        public Task<ExportChampionshipTableToExcelArgs.Response> ExportChampionshipTableToExcel(int championshipId, bool compress)
        {
            var args = new ExportChampionshipTableToExcelArgs
            {
                ChampionshipId = championshipId,
                CompressedView = compress
            };

            return Query<ExportChampionshipTableToExcelArgs, ExportChampionshipTableToExcelArgs.Response>(ExportChampionshipTableToExcelArgs.Command, args, 20);
        }

        /// <summary>
        /// Requests a CSV export of one event's results.
        /// </summary>
        public Task<ExportCsvResultsArgs.Response> ExportCsvResults(int eventId)
        {
            var args = new ExportCsvResultsArgs
            {
                EventId = eventId,
            };
            return Query<ExportCsvResultsArgs, ExportCsvResultsArgs.Response>(ExportCsvResultsArgs.Command, args, 20);
        }

        /// <summary>
        /// Requests an FiaIkr results export for an event, covering the FiaIkrResultSelection
        /// entries given; the array is forwarded without checks.
        /// </summary>
        public Task<ExportFiaIkrResultsArgs.Response> ExportFiaIkrResults(int eventId, FiaIkrResultSelection[] resultsToExport)
        {
            var args = new ExportFiaIkrResultsArgs
            {
                EventId = eventId,
                ResultsToExport = resultsToExport
            };
            return Query<ExportFiaIkrResultsArgs, ExportFiaIkrResultsArgs.Response>(ExportFiaIkrResultsArgs.Command, args, 20);
        }

        public Task<GetChampionshipArgs.Response> GetChampionship(int championshipId)
        {
            var args = new GetChampionshipArgs
            {
                ChampionshipId = championshipId
            };
            return Query<GetChampionshipArgs, GetChampionshipArgs.Response>(GetChampionshipArgs.Command, args, 20);
        }

        /// <summary>
        /// Updates a championship. Only championshipId and raceClassId are required, and every
        /// other parameter is a nullable value or an array that defaults to null. Callers pass just
        /// the named arguments they need, and the rest reach the request as null. Because the value
        /// types are nullable, null stays distinct from zero or false: passing minimumEntry: 0
        /// sends 0, while leaving it out sends null.
        /// </summary>
        public Task<UpdateChampionshipArgs.Response> UpdateChampionship(int championshipId, int raceClassId, string newName = null, bool? archived = null, short? minimumEntry = null, bool? membersOnly = null, bool? mustCountNonMemberScores = null, int? numberOfRounds = null, short? heatsPerRound = null, short? preFinalsPerRound = null, short? finalsPerRound = null, short? heatsToDrop = null, short? preFinalsToDrop = null, short? finalsToDrop = null, short? dropScoresFromRound = null, int[] abandonedRounds = null, int[] mustCountRounds = null, short? roundsToDrop = null, bool? combineRoundScores = null, ChampionshipDropScoreOption? dropScoreOption = null, bool? splitBySubClass = null, bool? mustCountZeroScores = null, MustCountExclusionOption? mustCountExclusions = null, bool? separateNovices = null, int? penaltyThreshold = null, string championshipCode = null, int[] mandatoryRounds = null, bool? lowHighPoints = null, ChampBonusPointsInfo[] bonusPoints = null, bool? autoUpload = null, int? maximumZeroOrMissingScoresToCount = null, bool? showDriverNumber = null)
        {
            // Each parameter maps to a property of the same name, except archived, which becomes
            // IsArchived. A new setting must be added to both the signature and this initializer,
            // and to the matching pair in AddChampionship.
            var args = new UpdateChampionshipArgs
            {
                ChampionshipId = championshipId,
                RaceClassId = raceClassId,
                NewName = newName,
                IsArchived = archived,
                MinimumEntry = minimumEntry,
                MembersOnly = membersOnly,
                MustCountNonMemberScores = mustCountNonMemberScores,
                NumberOfRounds = numberOfRounds,
                HeatsPerRound = heatsPerRound,
                PreFinalsPerRound = preFinalsPerRound,
                FinalsPerRound = finalsPerRound,
                HeatsToDrop = heatsToDrop,
                PreFinalsToDrop = preFinalsToDrop,
                FinalsToDrop = finalsToDrop,
                DropScoresFromRound = dropScoresFromRound,
                AbandonedRounds = abandonedRounds,
                MustCountRounds = mustCountRounds,
                MandatoryRounds = mandatoryRounds,
                RoundsToDrop = roundsToDrop,
                CombineRoundScores = combineRoundScores,
                DropScoreOption = dropScoreOption,
                SplitBySubClass = splitBySubClass,
                MustCountZeroScores = mustCountZeroScores,
                MaximumZeroOrMissingScoresToCount = maximumZeroOrMissingScoresToCount,
                MustCountExclusions = mustCountExclusions,
                SeparateNovices = separateNovices,
                PenaltyThreshold = penaltyThreshold,
                ChampionshipCode = championshipCode,
                LowHighPoints = lowHighPoints,
                BonusPoints = bonusPoints,
                AutoUpload = autoUpload,
                ShowDriverNumber = showDriverNumber
            };
            return Query<UpdateChampionshipArgs, UpdateChampionshipArgs.Response>(UpdateChampionshipArgs.Command, args, 20);
        }

        /// <summary>
        /// Copies an existing championship into the given race class under a new name and code.
        /// Only these four values are sent, so no other settings can be changed in this call.
        /// </summary>
        public Task<CopyChampionshipArgs.Response> CopyChampionship(int championshipIdToCopy, int raceClassId, string newName, string championshipCode)
        {
            var args = new CopyChampionshipArgs
            {
                ChampionshipIdToCopy = championshipIdToCopy,
                RaceClassId = raceClassId,
                NewName = newName,
                ChampionshipCode = championshipCode
            };
            return Query<CopyChampionshipArgs, CopyChampionshipArgs.Response>(CopyChampionshipArgs.Command, args, 20);
        }

        /// <summary>
        /// Creates a championship with the same optional settings as UpdateChampionship, without
        /// championshipId, and raceClassId as the only required value. A caller that passes nothing
        /// else sends raceClassId with every other field null.
        /// </summary>
        public Task<AddChampionshipArgs.Response> AddChampionship(int raceClassId, string newName = null, bool? archived = null, short? minimumEntry = null, bool? membersOnly = null, bool? mustCountNonMemberScores = null, int? numberOfRounds = null, short? heatsPerRound = null, short? preFinalsPerRound = null, short? finalsPerRound = null, short? heatsToDrop = null, short? preFinalsToDrop = null, short? finalsToDrop = null, short? dropScoresFromRound = null, int[] abandonedRounds = null, int[] mustCountRounds = null, short? roundsToDrop = null, bool? combineRoundScores = null, ChampionshipDropScoreOption? dropScoreOption = null, bool? splitBySubClass = null, bool? mustCountZeroScores = null, MustCountExclusionOption? mustCountExclusions = null, bool? separateNovices = null, int? penaltyThreshold = null, string championshipCode = null, int[] mandatoryRounds = null, bool? lowHighPoints = null, ChampBonusPointsInfo[] bonusPoints = null, bool? autoUpload = null, int? maximumZeroOrMissingScoresToCount = null, bool? showDriverNumber = null)
        {
            // Keep this mapping in step with UpdateChampionship, or a setting will be settable on
            // one call but not the other.
            var args = new AddChampionshipArgs
            {
                RaceClassId = raceClassId,
                NewName = newName,
                IsArchived = archived,
                MinimumEntry = minimumEntry,
                MembersOnly = membersOnly,
                MustCountNonMemberScores = mustCountNonMemberScores,
                NumberOfRounds = numberOfRounds,
                HeatsPerRound = heatsPerRound,
                PreFinalsPerRound = preFinalsPerRound,
                FinalsPerRound = finalsPerRound,
                HeatsToDrop = heatsToDrop,
                PreFinalsToDrop = preFinalsToDrop,
                FinalsToDrop = finalsToDrop,
                DropScoresFromRound = dropScoresFromRound,
                AbandonedRounds = abandonedRounds,
                MustCountRounds = mustCountRounds,
                MandatoryRounds = mandatoryRounds,
                RoundsToDrop = roundsToDrop,
                CombineRoundScores = combineRoundScores,
                DropScoreOption = dropScoreOption,
                SplitBySubClass = splitBySubClass,
                MustCountZeroScores = mustCountZeroScores,
                MaximumZeroOrMissingScoresToCount = maximumZeroOrMissingScoresToCount,
                MustCountExclusions = mustCountExclusions,
                SeparateNovices = separateNovices,
                PenaltyThreshold = penaltyThreshold,
                ChampionshipCode = championshipCode,
                LowHighPoints = lowHighPoints,
                AutoUpload = autoUpload,
                BonusPoints = bonusPoints,
                ShowDriverNumber = showDriverNumber
            };
            return Query<AddChampionshipArgs, AddChampionshipArgs.Response>(AddChampionshipArgs.Command, args, 20);
        }

        /// <summary>
        /// Sets a competitor's score for a whole round of a championship table. score is a double?,
        /// so null is forwarded rather than turned into zero.
        /// </summary>
        public Task<SetChampionshipTableRoundScoreArgs.Response> SetChampionshipTableRoundScore(int championshipId, int competitorId, short roundNumber, double? score)
        {
            var args = new SetChampionshipTableRoundScoreArgs
            {
                ChampionshipId = championshipId,
                CompetitorId = competitorId,
                RoundNumber = roundNumber,
                Score = score
            };
            return Query<SetChampionshipTableRoundScoreArgs, SetChampionshipTableRoundScoreArgs.Response>(SetChampionshipTableRoundScoreArgs.Command, args, 20);
        }

        /// <summary>
        /// Sets the score for one race within a round. raceTypeCode goes into SessionTpeCode and
        /// raceTypeNumber into SessionTypeNumber, and together with roundNumber and competitorId
        /// they identify the race.
        /// </summary>
        public Task<SetChampionshipTableRaceScoreArgs.Response> SetChampionshipTableRaceScore(int championshipId, int competitorId, string raceTypeCode, short roundNumber, short raceTypeNumber, double? score)
        {
            var args = new SetChampionshipTableRaceScoreArgs
            {
                ChampionshipId = championshipId,
                CompetitorId = competitorId,
                SessionTpeCode = raceTypeCode,
                RoundNumber = roundNumber,
                SessionTypeNumber = raceTypeNumber,
                Score = score
            };
            return Query<SetChampionshipTableRaceScoreArgs, SetChampionshipTableRaceScoreArgs.Response>(SetChampionshipTableRaceScoreArgs.Command, args, 20);
        }

        /// <summary>
        /// Uses the same championship, competitor, race-type and round keys as
        /// SetChampionshipTableRaceScore, but sends a mustCount flag instead of a score.
        /// </summary>
        public Task<SetChampionshipRaceMustCountArgs.Response> SetChampionshipRaceMustCount(int championshipId, int competitorId, string raceTypeCode, short roundNumber, short raceTypeNumber, bool mustCount)
        {
            var args = new SetChampionshipRaceMustCountArgs
            {
                ChampionshipId = championshipId,
                CompetitorId = competitorId,
                SessionTpeCode = raceTypeCode,
                RoundNumber = roundNumber,
                SessionTypeNumber = raceTypeNumber,
                MustCount = mustCount
            };
            return Query<SetChampionshipRaceMustCountArgs, SetChampionshipRaceMustCountArgs.Response>(SetChampionshipRaceMustCountArgs.Command, args, 20);
        }

        /// <summary>
        /// Stores a tiebreak value for a competitor in a championship as a short.
        /// </summary>
        public Task<SetChampionshipScoreTiebreakArgs.Response> SetChampionshipScoreTiebreak(int championshipId, int competitorId, short tiebreak)
        {
            var args = new SetChampionshipScoreTiebreakArgs
            {
                ChampionshipId = championshipId,
                CompetitorId = competitorId,
                Tiebreak = tiebreak
            };
            return Query<SetChampionshipScoreTiebreakArgs, SetChampionshipScoreTiebreakArgs.Response>(SetChampionshipScoreTiebreakArgs.Command, args, 20);
        }

        /// <summary>
        /// Sets a competitor's championship penalty; penalty is a double? and null is forwarded
        /// unchanged.
        /// </summary>
        public Task<SetChampionshipScorePenaltyArgs.Response> SetChampionshipScorePenalty(int championshipId, int competitorId, double? penalty)
        {
            var args = new SetChampionshipScorePenaltyArgs
            {
                ChampionshipId = championshipId,
                CompetitorId = competitorId,
                Penalty = penalty
            };
            return Query<SetChampionshipScorePenaltyArgs, SetChampionshipScorePenaltyArgs.Response>(SetChampionshipScorePenaltyArgs.Command, args, 20);
        }
        #endregion
    }
}
