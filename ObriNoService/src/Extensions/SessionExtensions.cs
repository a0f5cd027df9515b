/*
 * Maps race-management domain objects (sessions, merges, grid rows, confirmed results, penalties,
 * kart history, qualifications and weather) into the service's contract DTOs. ToSessionInfo
 * flattens a session with its event, grid type and groups. It calls two private checks that decide
 * whether heat grids can be generated or regenerated. ToSessionListInfo has a session overload and
 * a merge overload; the merge one derives its list status and display state from its qualifying
 * sessions. ToConfirmedResultInfo first numbers grid places, overall or within class. It then maps
 * each result in finishing order while tracking the fastest lap and sectors, and finally flags the
 * rows that hold those bests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.Penalties;
using Championship = RaceManagement.Core.Model.Championships.Championship;
using TimeStamp = ObriNo.Core.Model.TimeStamp;
using SessionDuration = ObriNo.Core.Model.SessionDuration;

namespace ObriNoService.Extensions
{
    /// <summary>
    /// Every member is a static extension or helper and the class holds no fields, so its methods
    /// share no state and can be called in any order.
    /// </summary>
    public static class SessionExtensions
    {
        /// <summary>
        /// Builds the full session DTO. events supplies the chequered-flag time and the event list.
        /// kartClasses decides, per group, whether kart handling applies, and is also passed to
        /// UseKarts; hasPitStops is copied straight through. Event, SessionType and Track are read
        /// without null checks, so the session must have them set. Duration, GridType, Repechage,
        /// GridTiebreak and the sync and tiebreak links are guarded and map to empty, null or 0.
        /// </summary>
        public static SessionInfo ToSessionInfo(this Session s, IEnumerable<SessionEvent> events, bool isCurrentlyLoadedSession, List<int> kartClasses, bool hasPitStops)
        {
            // DefaultRaceClass is the race class of the only championship when the event has
            // exactly one, and 0 otherwise. ToPosition adds NumberToSkip to AutomaticQualifiers:
            // skipping 2 with 10 qualifiers gives FromPosition 2 and ToPosition 12, and null
            // qualifiers give null. SessionEndTime takes the first chequered-flag event; the cast
            // to DateTime? makes it null rather than DateTime.MinValue when there is none.
            // SelectEveryNthDriver defaults to 1 and SelectOffset to 0.
            return new SessionInfo()
            {
                SessionId = s.Id,
                SessionName = s.Name,
                FullName = s.FullName,
                SessionNumber = s.Number,
                RaceNumber = s.RaceNumber,
                EventId = s.Event.Id,
                EventType = s.Event.EventType,
                EventStartDate = s.Event.Date,
                CanSendEmails = s.Event.BookingEventSource == EventSource.Bri,
                DefaultRaceClass = s.Event.Championships.Count() == 1 ? s.Event.Championships.First().RaceClass.Id : 0,
                EventName = s.Event.Name,
                IsArriveAndDrive = s.Event.IsArriveAndDriveEvent,
                IsOwnerDriver = s.IsOwnerDriver(),
                CompetitorType = s.Event.CompetitorType,
                SeparateArriveAndDriveSessions = s.Event.RunSeparateSessions.IsTrue(),
                Duration = s.Duration == null ? string.Empty : s.Duration.EditValue,
                ExpectAllInGroups = s.ExpectAllInGroups,
                AutoAssignTx = s.AutoAssignTx,
                GridFormation = s.Track == null ? "" : s.Track.GridType,
                GridType = s.GridType == null ? null : new SessionGridTypeInfo
                {
                    GridTypeId = s.GridType.Id,
                    GridTypeName = s.GridType.Name,
                    AllowQualifyingMerges = s.GridType.AllowQualifyingMerges,
                    QualifyingSessionIds = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                    QualifyingMergeIds = s.QualifyingMerges.Select(x => x.Id).ToArray(),
                    AllQualify = s.AllCompetitorsQualify,
                    FromPosition = s.NumberToSkip,
                    ToPosition = s.AutomaticQualifiers == null ? new short?() : (short?)((int?)s.AutomaticQualifiers + s.NumberToSkip),
                    RepechargeSessionId = s.Repechage == null ? default(int?) : s.Repechage.Id,
                    NumberToPromote = s.NumberToQualify,
                    GridTiebreakId = s.GridTiebreak == null ? 0 : s.GridTiebreak.Id,
                    ReverseTop = s.ReverseTop,
                    IncludeDnfInReverseGrids = s.IncludeDnfInReverseGrids,
                    IncludeDnsInReverseGrids = s.IncludeDnsInReverseGrids,
                    IncludeDsqInReverseGrids = s.IncludeDsqInReverseGrids,
                    SelectEveryNthDriver = s.SelectEveryNthDriver ?? 1,
                    SelectOffset = s.SelectOffset ?? 0,
                    GridOption = s.GridOption
                },
                SplitGridByClass = s.SplitGridByClass,
                SplitGridBySubClass = s.SplitGridBySubClass,
                SessionTypeId = s.SessionType.Id,
                SessionType = s.SessionType.Name,
                TrackId = s.Track.Id,
                TrackName = s.Track.Name,
                Status = (SessionState)s.Status,
                NumberOfLapsToCountForAverageLapTime = s.NumberOfLapsToCountForAverageLapTime,
                CurrentResultVersion = s.ResultVersion,
                HasUnIssuedResultChanges = s.HasUnissuedResultChanges(),
                IsCurrentlyLoadedSession = isCurrentlyLoadedSession,
                State = s.GetState(),
                SessionStartTime = s.RaceStartTime,
                SessionEndTime = events.Where(x => x.Type == SessionEventType.ChequeredFlag).Select(x => x.EventDateTime).Cast<DateTime?>().FirstOrDefault(),
                SeparateResultByClass = s.SeparateResultByClass,
                LastPrintedTime = s.LastPrinted,
                HighlightTesters = s.ShouldHighlightTesters(),
                IsRace = s.SessionType.IsRace,
                PointsSchemeIds = s.HeatPoints.Select(x => x.PointScheme.Id).ToArray(),
                SplitHeatPointsByClass = s.SplitGridPointsByClass,
                ChampPointsSchemeIds = s.ChampPoints.Where(x => x.PointScheme != null).Select(x => x.PointScheme.Id).ToArray(),
                SplitChampPointsByClass = s.SplitPointsByClass,
                PublishResults = s.PublishLiveResults,
                ScheduledStartTime = s.ScheduledStartTime,
                NumGridsToPrint = s.NumGridsToPrint,
                NumResultsToPrint = s.NumResultsToPrint,
                NumCompetitorResultsToPrint = s.NumCompetitorResultsToPrint,
                IntermediateResultInterval = s.IntermediateResultInterval,
                IsChampEvent = s.Event.Championships.Any(c => c.NumberOfRounds > 0),
                HasChampPenalties = s.Event.Championships.Any(x => x.PenaltyThreshold > 0),
                ChampRound = s.ChampRound,
                Groups = s.Groups.Select(g => g.ToCompetitorGroupInfo(s.Event, kartClasses.Contains(g.RaceClass.Id))).ToArray(),
                ShowTyres = s.Event.Promoter.ShowTyres.IsTrue(),
                ShowMember = s.ActiveRaceCompetitors.Any(c => c.EventCompetitor != null && c.EventCompetitor.Competitor.Championship.MembersOnly),
                NumberOfCompetitors = s.CompetitorCount,
                Events = events.Select(e => e.ToSessionEventInfo()).ToArray(),
                QualifyingMerge = s.QualifyingMerges?.Select(m => m.ToMergeInfo()).FirstOrDefault(),
                MergeQualifyingGroups = s.MergeQualifyingGroups.ToArray(),
                RetainKartAcrossSessions = s.Event.RetainKartAcrossSessions,
                CanGenerateGrids = CanGenerateHeatGrids(s),
                CanRegenerateGrids = CanRegenerateHeatGrids(s),
                TimeStampPrecision = (TimeStampPrecisionInfo)s.MaxPrecision,
                UseTransponderMap = s.UseTransponderMap(),
                UserKarts = s.UseKarts(kartClasses),
                TechnicalState = s.TechnicalState,
                SportingState = s.SportingState,
                CombinedInvestigatoryState = Session.CombinedInvestigatoryState(s.TechnicalState, s.SportingState),
                ChampionshipSessionType = s.ChampionshipSessionType,
                CompleteEventRequired = s.Event.CompleteEventRequired,
                PrimaryTimingSource = s.PrimaryTimingSource,
                FirstTimedLapNumber = s.FirstTimedLapNumber,
                MinLaptime = s.Track.MinimumLaptime,
                HideUnknownTxpOnResult = s.HideUnknownTxpOnResult,
                HasPitStops = hasPitStops,
                SyncGridsWithSessionId = s.SyncGridsWithSession?.Id,
                SyncKartAssignmentsWithSessionId = s.SyncKartAssignmentsWithSession?.Id,
                ResultTiebreak1Id = s.ResultTiebreak1?.Id,
                ResultTiebreak2Id = s.ResultTiebreak2?.Id,
                ResultTiebreak3Id = s.ResultTiebreak3?.Id
            };
        }

        /// <summary>
        /// True only for a heat that has not started, whose groups overlap at least one of the
        /// event's grid settings and have at least one competitor. In addition, every heat in the
        /// event with exactly the same set of group ids must still have no active competitors.
        /// Group ids are sorted on both sides before SequenceEqual, so the order in which groups
        /// are held does not matter.
        /// </summary>
        private static bool CanGenerateHeatGrids(Session s)
        {
            // Any exception raised while evaluating the chain makes the answer false, so the
            // enclosing session mapping still completes.
            try 
            {
                return s.SessionType.Id == SessionTypeEnum.Heat && 
                    !s.RaceStartTime.HasValue &&
                    s.Event.GridSettings != null &&
                    s.Event.GridSettings.Any(gs => 
                        gs.Groups.Any(g => s.Groups.Contains(g))) &&
                    s.Event.GetGroupCompetitors(s.Groups).Any() &&
                    // All Heat sessions for this configuration have no drivers
                    s.Event.Sessions
                        .Where(h => h.SessionType.Id == s.SessionType.Id && 
                            s.Groups.Select(g => g.Id).OrderBy(x => x).SequenceEqual(h.Groups.Select(g => g.Id).OrderBy(x => x)))
                        .All(x => x.ActiveRaceCompetitors.Count == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the same preconditions as CanGenerateHeatGrids but reverses the last test: grids
        /// can be regenerated once competitors have been placed, provided no matching heat has left
        /// NotStarted. For example, two matching heats, both NotStarted, one holding 12 competitors
        /// and one empty, fold to (true, true) and give true. If either heat had started, the first
        /// flag would turn false.
        /// </summary>
        private static bool CanRegenerateHeatGrids(Session s)
        {
            // As in CanGenerateHeatGrids, any exception during the checks gives false.
            try 
            {
                if (s.SessionType.Id == SessionTypeEnum.Heat && 
                    !s.RaceStartTime.HasValue &&
                    s.Event.GridSettings != null &&
                    s.Event.GridSettings.Any(gs => 
                        gs.Groups.Any(g => s.Groups.Contains(g))) &&
                    s.Event.GetGroupCompetitors(s.Groups).Any())
                {
                    // The seed is (true, false): the first flag stays true only while every
                    // matching session is NotStarted, and the second turns true once any of them has
                    // active competitors. With no matching sessions the seed comes back unchanged,
                    // so the result is false.
                    var statuses = s.Event.Sessions
                        .Where(h => h.SessionType.Id == s.SessionType.Id && 
                            s.Groups.Select(g => g.Id).OrderBy(x => x).SequenceEqual(h.Groups.Select(g => g.Id).OrderBy(x => x)))
                        .Aggregate((true, false), (sts, x) => (sts.Item1 && x.Status == RaceStatus.NotStarted, sts.Item2 || x.ActiveRaceCompetitors.Count > 0));

                    return statuses.Item1 && statuses.Item2;
                }

                // Reached when any precondition fails, such as a session that is not a heat, one
                // that has a start time, or groups with no grid setting or no competitors.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies id, time and text and casts the event type to the contract enum, so the two enums
        /// must share numeric values.
        /// </summary>
        public static SessionEventInfo ToSessionEventInfo(this SessionEvent se)
        {
            return new SessionEventInfo()
            {
                SessionEventId = se.Id,
                EventType = (SessionEventTypeInfo)se.Type,
                EventDate = se.EventDateTime,
                Text = se.Text
            };
        }

        /// <summary>
        /// Lighter list-row mapping for a real session. Status goes through MapStatus, Duration
        /// uses ToString where ToSessionInfo uses EditValue, and EndTime is the first
        /// chequered-flag time or null. Event and SessionType must be set.
        /// </summary>
        public static SessionListInfo ToSessionListInfo(this Session s, IEnumerable<SessionEvent> events, bool isCurrentlyLoadedSession)
        {
            // ClassIds are de-duplicated because several groups can share a class, while GroupIds
            // are not. HasAllCompetitors is true when the session expects everyone in its groups.
            // It is also true for a final that has no repechage and is not the repechage of any
            // session in the event.
            return new SessionListInfo()
            {
                Id = s.Id,
                Name = s.Name,
                FullName = s.FullName,
                RaceNumber = s.RaceNumber,
                EventId = s.Event.Id,
                EventDate = s.Event.Date,
                EventName = s.Event.Name,
                EventType = s.Event.EventType,
                Status = MapStatus(s.Status),
                Duration = s.Duration == null ? null : s.Duration.ToString(),
                ScheduledStartTime = s.ScheduledStartTime,
                ActualStartTime = s.RaceStartTime,
                EndTime = events.Where(x => x.Type == SessionEventType.ChequeredFlag).Select(x => x.EventDateTime).Cast<DateTime?>().FirstOrDefault(),
                LastPrintTime = s.LastPrinted,
                LastIssued = s.LastIssued,
                GridLastGenerated = s.GridLastGenerated,
                ResultVersion = s.ResultVersion,
                SessionTypeId = s.SessionType.Id,
                SessionTypeCode = s.SessionType.Code,
                SessionTypeName = s.SessionType.Name,
                Type = SessionListTypeInfo.Session,
                NumberOfCompetitors = s.CompetitorCount,
                AutoAssignTransponders = s.AutoAssignTx,
                ClassIds = s.Groups.Select(g => g.RaceClass.Id).Distinct().ToArray(),
                GroupIds = s.Groups.Select(g => g.Id).ToArray(),
                GridTypeId = s.GridType == null ? default(int?) : s.GridType.Id,
                IsRace = s.SessionType.IsRace,
                HasGridPoints = s.HeatPoints.Any(),
                HasAllCompetitors = s.ExpectAllInGroups || (s.IsFinal() && s.Repechage == null && s.Event.Sessions.All(r => r.Repechage != s)),
                IsCurrentlyLoadedSession = isCurrentlyLoadedSession,
                State = s.GetState(),
                DisableWebResults = s.DisableWebResults
            };
        }

        /// <summary>
        /// Builds a list row for a qualifying merge, which has no timing of its own. Start and end
        /// times are null, the scheduled start comes from lastDependantSession when one is given,
        /// and the type code is fixed to M. Status and state are derived from the merge's
        /// qualifying sessions.
        /// </summary>
        public static SessionListInfo ToSessionListInfo(
            this Merge m, 
            int eventId,
            DateTime eventDate,
            EventType eventType,
            string eventName,
            SessionListInfo lastDependantSession)
        {
            // Status is worked out first because CalculateState picks its text from it.
            var status = CalculateStatus(m);
            var state = CalculateState(m, status);

            // For merges, IsRace and HasAllCompetitors are always false, GridTypeId is null and
            // FullName repeats Name.
            return new SessionListInfo()
            {
                Id = m.Id,
                Name = m.Name,
                FullName = m.Name,
                EventId = eventId,
                EventName = eventName,
                EventDate = eventDate,
                EventType = eventType,
                Status = status,
                State = state,
                ScheduledStartTime = lastDependantSession?.ScheduledStartTime,
                ActualStartTime = null,
                EndTime = null,
                LastPrintTime = m.LastPrinted,
                SessionTypeCode = "M",
                Type = SessionListTypeInfo.Merge,
                ClassIds = m.Groups.Select(g => g.RaceClass.Id).Distinct().ToArray(),
                GroupIds = m.Groups.Select(g => g.Id).ToArray(),
                GridTypeId = null,
                HasGridPoints = m.HeatPoints.Any(),
                IsRace = false,
                NumberOfQualifyingGroups = m.NumberOfGroups,
                HasAllCompetitors = false,
                DisableWebResults = m.DisableWebResults
            };
        }

        /// <summary>
        /// A merge marked Complete is ResultConfirmed outright. Otherwise the statuses of its
        /// qualifying sessions are grouped into a lookup, so the number of distinct statuses can be
        /// counted.
        /// </summary>
        private static SessionListStatusInfo CalculateStatus(Merge merge)
        {
            if (merge.Status == MergeStatus.Complete)
            {
                return SessionListStatusInfo.ResultConfirmed;
            }

            var sessionStatuses = merge.QualifyingSessions.ToLookup(x => x.Status);

            // A result is only fully available when every qualifying session is ResultConfirmed, meaning
            // the lookup holds that single status. A mix that includes ResultConfirmed gives a partial
            // result. A merge with no qualifying sessions falls through to NoResult.
            if (sessionStatuses.Count == 1 && sessionStatuses.Contains(RaceStatus.ResultConfirmed))
            {
                return SessionListStatusInfo.ResultAvailable;
            }

            // For example, qualifiers with statuses ResultConfirmed, ResultConfirmed and Finished
            // give two lookup keys and reach this branch as PartialResultAvailable; all Finished
            // gives NoResult.
            if (sessionStatuses.Contains(RaceStatus.ResultConfirmed))
            {
                return SessionListStatusInfo.PartialResultAvailable;
            }

            return SessionListStatusInfo.NoResult;
        }

        /// <summary>
        /// Turns a list status into display text. Only the confirmed status looks at the merge
        /// again, to tell an amended result from one issued without changes. The default branch
        /// covers statuses that CalculateStatus never returns.
        /// </summary>
        private static string CalculateState(Merge merge, SessionListStatusInfo status)
        {
            switch (status)
            {
                case SessionListStatusInfo.NoResult:
                    return "No result";

                case SessionListStatusInfo.PartialResultAvailable:
                    return "Partial result available";

                case SessionListStatusInfo.ResultAvailable:
                    return "Result available";

                case SessionListStatusInfo.ResultConfirmed:
                    return merge.ResultAmended ? "Result amended" : "Result issued";

                default:
                    return "No result";
            }
        }

        /// <summary>
        /// Each status maps to the list status of the same name. Statuses not listed fall back to NotStarted.
        /// </summary>
        public static SessionListStatusInfo MapStatus(this RaceStatus status)
        {
            switch (status)
            {
                case RaceStatus.NotStarted:
                    return SessionListStatusInfo.NotStarted;

                case RaceStatus.RedFlag:
                    return SessionListStatusInfo.RedFlag;

                case RaceStatus.InProgress:
                    return SessionListStatusInfo.InProgress;

                case RaceStatus.ResultConfirmed:
                    return SessionListStatusInfo.ResultConfirmed;

                case RaceStatus.Finished:
                    return SessionListStatusInfo.Finished;

                default:
                    return SessionListStatusInfo.NotStarted;
            }
        }

        /// <summary>
        /// Works out two values shared by every row before mapping. The first is the set of kart
        /// numbers held by more than one competitor with an assigned kart. The second is the
        /// longest qualification breakdown, so that every row gets the same number of breakdown
        /// columns. The returned sequence is a lazy Select: rows are mapped each time it is
        /// enumerated, but both shared values are computed once, at the call.
        /// </summary>
        public static IEnumerable<SessionCompetitorInfo> ToCompetitorInfos(
            this IEnumerable<RaceCompetitorGrid> grids, 
            NumberDisplayMode numberDisplayMode,
            bool hasKarts,
            EventCompetitorType eventCompetitorType)
        {
            // Null kart numbers are keyed as empty and blank keys are dropped, so only real
            // numbers can count as duplicates. For example, two assigned rows on kart 7 put 7 in
            // the set, and both rows then show no kart number.
            var duplicateKartNumbers = new HashSet<string>(grids
                .Where(x => !x.RaceCompetitor.KartUnassigned)
                .ToLookup(x => x.RaceCompetitor.KartNumber ?? "")
                .Where(x => !String.IsNullOrWhiteSpace(x.Key) && x.Count() > 1)
                .Select(x => x.Key));
     
            // Rows without a race competitor, and null breakdowns, count as zero; with no rows at
            // all the maximum is 0, which gives every row an empty breakdown.
            var maxQualifyingRaces = grids
                .Where(x => x.RaceCompetitor != null)
                .Select(x => x.RaceCompetitor.QualificationBreakdown?.Count ?? 0)
                .OrderByDescending(x => x)
                .FirstOrDefault();

            return grids.Select(x => x.ToCompetitorInfo(numberDisplayMode, hasKarts, eventCompetitorType, duplicateKartNumbers, maxQualifyingRaces));
        }

        /// <summary>
        /// Maps one grid row. In KartNumber mode the number is the race competitor's; in other
        /// modes it is the event competitor's number, or ?? when there is none. A kart number found
        /// in duplicateKartNumbers becomes null. Otherwise the kart number is shown only in
        /// KartNumber mode and is empty in other modes.
        /// </summary>
        private static SessionCompetitorInfo ToCompetitorInfo(
            this RaceCompetitorGrid g, 
            NumberDisplayMode numberDisplayMode,
            bool hasKarts,
            EventCompetitorType eventCompetitorType,
            HashSet<string> duplicateKartNumbers,
            int maxQualifyingSessions)
        {
            // The race competitor is dereferenced without a check, so each grid row must carry
            // one.
            var rc = g.RaceCompetitor;
            // MissingTx is set when the transponder number is 0 and either karts are not in use or
            // none are assigned. CompetitorId falls back to -1 and TransponderNumber to 0 without
            // an event competitor. TeamDriver joins driver names with a slash only for team
            // events, so drivers A and B become A/B; a null driver list gives an empty string.
            return new SessionCompetitorInfo()
            {
                EventCompetitorId = rc.EventCompetitorId,
                ExternalId = rc.EventCompetitor?.Competitor.ExternalId,
                RaceCompetitorId = rc.Id,
                CompetitorId = rc.EventCompetitor?.Competitor?.Id ?? -1,
                Number = numberDisplayMode == NumberDisplayMode.KartNumber ? rc.CompetitorNumber : (rc.EventCompetitor?.Number ?? "??"),
                Name = rc.CompetitorName,
                ClassCode = rc.RaceClassCode,
                RaceClassId = rc.RaceClassId,
                GroupId = rc.Group?.Id ?? 0,
                GroupCode = rc.Group?.ShortCode ?? "",
                IsNovice = rc.IsNovice,
                IsMember = rc.IsMember,
                SubClass = rc.SubClassExcNovice,
                GridPosition = g.OverallPosition,
                ClassGridPosition = g.ClassPosition,
                GridAlignment = g.GridAlignment,
                Qualification = rc.Qualification,
                QualificationBreakdown = FormatQualifyingBreakdown(rc.QualificationBreakdown, maxQualifyingSessions),
                MissingTx = (!hasKarts || !rc.Karts.Any()) && rc.TransponderNumber == 0,
                LapAdjustment = rc.LapAdjustment ?? 0,
                TempTransponder = rc.TempTransponder,
                TransponderNumber = rc.EventCompetitor?.TransponderNumber ?? 0,
                AssignedKarts = hasKarts ? rc.Karts.Select(k => k.ToKartSummaryInfo()).ToArray() : new KartSummaryInfo[] {},
                KartNumber = duplicateKartNumbers.Contains(rc.KartNumber ?? "") ? null : (numberDisplayMode == NumberDisplayMode.KartNumber ? rc.KartNumber : ""),
                KartUnassigned = rc.KartUnassigned,
                IsKart = rc.EventCompetitor?.Competitor.IsKart.IsTrue() == true,
                TyreType = rc.TyreType.ToTyreTypeInfo(),
                NumberBgColour = rc.GetNumberPlateColour(),
                NumberFgColour = rc.GetNumberPlateTextColour(),
                TeamDriver = eventCompetitorType == EventCompetitorType.Team
                    ? String.Join("/", rc.Drivers ?? Enumerable.Empty<string>())
                    : "",
                AdditionalTransponders = (rc.EventCompetitor?.AdditionalTransponders ?? Enumerable.Empty<AdditionalTransponder>()).Select(t => new AdditionalTransponderInfo
                {
                    Transponder = t.Transponder,
                    Name = t.Name
                }).ToArray()
            };
        }

        /// <summary>
        /// Pads a competitor's breakdown to exactly maxQualifyingSessions entries, filling missing
        /// places with a dash. For example, a max of 3 and a breakdown of 2 and 5 gives 2, 5 and a
        /// dash. A null breakdown gives three dashes, and a max below 1 gives an empty array.
        /// </summary>
        private static string[] FormatQualifyingBreakdown(List<string> breakdown, int maxQualifyingSessions)
        {
            return maxQualifyingSessions < 1
                ? new string[] { }
                : Enumerable
                    .Range(1, maxQualifyingSessions)
                    .Select(x => (breakdown?.Count ?? 0) >= x ? breakdown[x - 1] : "-")
                    .ToArray();
        }

        /// <summary>
        /// Session, RaceCompetitor and NewKart must be present; a null old kart maps to id 0 and an
        /// empty number.
        /// </summary>
        public static KartAssignmentHistoryInfo ToKartAssignmentHistoryInfo(this KartAssignmentHistory history)
        {
            return new KartAssignmentHistoryInfo()
            {
                KartAssignmentHistoryId = history.Id,
                SessionId = history.Session.Id,
                RaceCompetitorId = history.RaceCompetitor.Id,
                RaceCompetitorName = history.RaceCompetitor.CompetitorName,
                ChangeTime = history.ChangeTime,
                NewKartId = history.NewKart.Id,
                NewKartNumber = history.NewKart.Number,
                OldKartId = history.OldKart == null ? 0 : history.OldKart.Id,
                OldKartNumber = history.OldKart == null ? string.Empty : history.OldKart.Number,
                NewTransponder = history.NewTransponder,
                OldTransponder = history.OldTransponder
            };
        }

        /// <summary>
        /// Maps confirmed results to result rows in finishing order, skipping null entries.
        /// penalties is keyed by race competitor id. kartMap and txMap are keyed by transponder and
        /// supply kart and name details for rows without a race competitor. filterResults renumbers
        /// the shown positions consecutively from 1. splitByClass makes ClassGridPosition count
        /// within each class code.
        /// </summary>
        public static ConfirmedResultInfo[] ToConfirmedResultInfo(
            this IList<ConfirmedResult> confirmedResults,
            IDictionary<int, IEnumerable<PenaltyBase>> penalties,
            ILookup<int, Kart> kartMap,
            IDictionary<int, string> txMap,
            bool filterResults,
            bool splitByClass,
            string gridType,
            NumberDisplayMode numberDisplayMode)
        {
            // The sector count is the highest across all rows: 3 if any row has a third sector
            // time, else 2 if any has a second, else 0. A row with only a first sector counts as
            // 0, and every output row reports this same value.
            var numberOfSplits = confirmedResults.Where(cr => cr != null)
                            .Select(cr => cr.Sector3Time.HasValue ? 3 : (cr.Sector2Time.HasValue ? 2 : 0))
                            .OrderByDescending(x => x).FirstOrDefault();

            var returnList = new List<ConfirmedResultInfo>();

            // Running bests over eligible rows, filled during the mapping loop and read afterwards
            // to flag the matching rows.
            TimeStamp? bestS1 = null, bestS2 = null, bestS3 = null, bestLap = null;
            int currentPosition = 0;

            // Pre-calculate a position within the class for each competitor
            var classPositionLookup = new Dictionary<string, int>();
            // Keyed by competitor id; if an id appears twice, the later grid row's position wins.
            var classPositions = new Dictionary<int, int>(); // competitor id, class position

            // Walks results in grid order to give each one its place on the grid, either overall
            // or within its class code. For example, grid order A in class X, B in class Y, C in
            // class X gives 1, 1 and 2 with splitByClass, and 1, 2 and 3 without it.
            foreach (var cr in confirmedResults.Where(x => x != null).OrderBy(x => x.GridPosition))
            {
                int position;
                if (splitByClass)
                {
                    // classPositionLookup holds the last place given out in each class, so the
                    // next competitor of that class gets one more.
                    position = classPositionLookup.TryGetValue(cr.ClassCode, out int classPosition) ? classPosition + 1 : 1;
                    classPositionLookup[cr.ClassCode] = position;
                }
                else
                {
                    position = ++currentPosition;
                }

                classPositions[cr.CompetitorId] = position;
            }

            // Counter for the renumbered positions used when filterResults is set.
            var i = 1;
            // Output follows the stored finishing position, not the grid order used for the class
            // places above.
            foreach (var cr in confirmedResults.Where(cr => cr != null).OrderBy(cr => cr.Position))
            {
                var cri = new ConfirmedResultInfo();

                // Karts are resolved first because MapName may take the row's name from them.
                var karts = MapKarts(cr, kartMap);
                var (name, nameFromKarts) = MapName(cr, karts, txMap);

                cri.EventCompetitorId = cr.EventCompetitorId;
                cri.RaceCompetitorId = cr.CompetitorId;
                // With filterResults the shown position is the row's rank in this list, while
                // OverallPosition keeps the stored value. For example, stored positions 3, 7 and 9
                // are shown as 1, 2 and 3.
                cri.Position = filterResults ? i++ : cr.Position;
                cri.OverallPosition = (int)cr.Position;
                cri.FormattedPosition = cr.FormattedPosition;
                cri.Number = cr.Number;
                cri.Name = name;
                cri.DriverName = cr.TeamDriver;
                cri.CompetitorClass = cr.ClassCode;
                cri.CompetitorClassId = cr.RaceClassId;
                cri.CompetitorSubClass = cr.SubClass;
                cri.TransponderNumber = cr.Transponder;
                cri.NumberOfLaps = cr.Laps;
                cri.LapAdjustment = cr.AdjustedLaps;
                cri.IsAdjusted = cr.IsAdjusted;
                cri.RaceTime = cr.RaceTime;
                cri.BestLaptime = cr.BestLapTime;
                cri.IsEligableForBestLap = cr.IsEligableForBestLap;
                cri.BestLapNumber = (short)cr.BestLapNumber;
                cri.AverageLapTime = cr.AverageLapTime;
                cri.SecondBestLapTime = cr.SecondBestLapTime;
                cri.ThirdBestLapTime = cr.ThirdBestLapTime;
                cri.Gap = cr.Gap;
                cri.Split = cr.Split;
                cri.Starter = cr.Starter;
                cri.Finisher = cr.Finisher;
                cri.FinisherCalc = cr.FinisherCalc;
                cri.GridPosition = (int)cr.GridPosition;
                cri.ClassGridPosition = classPositions.TryGetValue(cr.CompetitorId, out int classPosition) ? classPosition : cr.GridPosition;
                // Alignment alternates with the class grid position. Under grid type 2x2R even
                // positions are Left; otherwise odd positions are Left. So position 3 is Left
                // normally and Right under 2x2R.
                cri.ClassGridAlignment = cri.ClassGridPosition % 2 == (gridType == "2x2R" ? 0 : 1) ? "Left" : "Right";
                cri.Qualification = cr.RaceCompetitor == null ? string.Empty : cr.RaceCompetitor.Qualification;
                cri.TyreType = cr.RaceCompetitor == null ? TyreTypeInfo.Unknown : cr.RaceCompetitor.TyreType.ToTyreTypeInfo();
                cri.Points = cr.HeatPoints;
                cri.ChampPoints = cr.ChampPoints;
                // Penalties are listed only for a row whose race competitor has an entry. Each
                // penalty is shown as its formatted penalty and comment, with entries separated by
                // commas; otherwise the text is empty.
                cri.Penalty = cr.RaceCompetitor == null || !penalties.TryGetValue(cr.RaceCompetitor.Id, out var cp) ? string.Empty : string.Join(",", cp.Select(x => x.FormattedPenalty + ": " + x.Comment));
                cri.ShortPenalty = cr.FormattedShortPenalty(false);
                cri.ShortPenaltyCode = cr.FormattedShortPenaltyCode(false);
                cri.Karts = karts;
                // A row with a race competitor shows its kart number only in KartNumber mode. A
                // row without one takes the kart number mapped from its transponder in any mode,
                // or empty.
                cri.KartNumber = cr.RaceCompetitor != null
                    ? (numberDisplayMode == NumberDisplayMode.KartNumber  
                        ? cr.RaceCompetitor.KartNumber ?? ""
                        : "") 
                    : txMap.TryGetValue(cr.Transponder, out var txk) ? txk : "";
                cri.KartUnassigned = cr.RaceCompetitor?.KartUnassigned ?? false;
                cri.NumberOfSplits = numberOfSplits;
                cri.BestS1 = cr.Sector1Time;
                cri.BestS2 = cr.Sector2Time;
                cri.BestS3 = cr.Sector3Time;
                cri.NumberBgColour = cr.NumberBgColour;
                cri.NumberFgColour = cr.NumberFgColour;
                cri.IsMember = cr.IsMember;
                cri.AdjustedPosition = cr.AdjustedPosition;
                cri.OriginalLaps = cr.TrueLaps;
                cri.AdjustedLaps = cr.AdjustedLaps;
                cri.OriginalRaceTime = cr.TrueRaceTime;
                cri.AdjustedRaceTime = cr.AdjustedRaceTime;
                cri.OriginalBestLapTime = cr.TrueBestLapTime;
                cri.AdjustedBestLapTime = cr.AdjustedBestLapTime;
                cri.OriginalSecondBestLapTime = cr.TrueSecondBestLapTime;
                cri.AdjustedSecondBestLapTime = cr.AdjustedSecondBestLapTime;
                cri.OriginalChampPoints = cr.TrueChampPoints;
                cri.AdjustedChampPoints = cr.AdjustedChampPoints;
                cri.OriginalHeatPoints = cr.TrueHeatPoints;
                cri.AdjustedHeatPoints = cr.AdjustedHeatPoints;
                cri.MustCountHeatPoints = cr.MustCountHeatPoints;
                cri.MustCountChampPoints = cr.MustCountChampPoints;
                cri.IneligibleForHeatPoints = cr.RaceCompetitor != null && cr.RaceCompetitor.IneligibleForHeatPoints;
                cri.IneligibleForChampPoints = cr.RaceCompetitor != null && cr.RaceCompetitor.IneligibleForChampPoints;
                cri.FinisherOverride = cr.FinisherOverride;
                cri.StarterOverride = cr.StarterOverride;
                cri.IsUnconfirmedRecordLap = cr.IsEligableForBestLap && cr.BestLapStatus == ResultBestLapStatus.Unconfirmed;
                cri.IsConfirmedRecordLap = cr.IsEligableForBestLap && cr.BestLapStatus == ResultBestLapStatus.Confirmed;
                cri.NumberOfStops = cr.NumberOfStops;
                cri.GroupCode = cr.RaceCompetitor?.Group?.ShortCode ?? "";
                // A row counts as a kart competitor if its competitor is marked as a kart or its
                // name came from kart data. It is unassigned only when it has neither a race
                // competitor nor a kart-derived name.
                cri.IsKartCompetitor = cr.RaceCompetitor?.EventCompetitor?.Competitor?.IsKart == true || nameFromKarts;
                cri.IsUnassigned = cr.RaceCompetitor == null && !nameFromKarts;

                returnList.Add(cri);

                // A lap of 5 seconds or less never counts as the race best, including for the
                // first eligible row.
                if (cri.IsEligableForBestLap && cri.BestLaptime > TimeStamp.FromSeconds(5) && (bestLap == null || cri.BestLaptime < bestLap.Value))
                    bestLap = cri.BestLaptime;

                // Sector bests have no 5-second floor. A null sector never replaces a held best,
                // since a lifted comparison with null is false. While the best is still null,
                // however, a row with a null sector leaves it null and the next eligible row is
                // taken as-is.
                if (cri.IsEligableForBestLap && (bestS1 == null || (cri.BestS1 < bestS1)))
                    bestS1 = cri.BestS1;

                if (cri.IsEligableForBestLap && (bestS2 == null || (cri.BestS2 < bestS2)))
                    bestS2 = cri.BestS2;

                if (cri.IsEligableForBestLap && (bestS3 == null || (cri.BestS3 < bestS3)))
                    bestS3 = cri.BestS3;
            }

            // Second pass: every eligible row equal to a best gets the flag, so rows tied on a
            // time share it.
            returnList.ForEach(cr =>
            {
                if (cr.IsEligableForBestLap && bestLap != null && cr.BestLaptime == bestLap.Value)
                    cr.IsBestLapInRace = true;

                if (cr.IsEligableForBestLap && bestS1 != null)
                    if (cr.BestS1 == bestS1)
                        cr.IsBestS1 = true;

                if (cr.IsEligableForBestLap && bestS2 != null)
                    if (cr.BestS2 == bestS2)
                        cr.IsBestS2 = true;

                if (cr.IsEligableForBestLap && bestS3 != null)
                    if (cr.BestS3 == bestS3)
                        cr.IsBestS3 = true;
            });

            return returnList.ToArray();
        }

        /// <summary>
        /// For a row without a race competitor, a transponder found in txMap names it Kart followed
        /// by the mapped number, for example Kart 12. Failing that, the first resolved kart's name
        /// is used. Both of these report nameFromKarts as true. A row with a race competitor keeps
        /// the result's own name.
        /// </summary>
        private static (string name, bool nameFromKarts) MapName(ConfirmedResult cr, KartSummaryInfo[] karts, IDictionary<int, string> txMap)
        {
            return cr.RaceCompetitor == null && txMap.TryGetValue(cr.Transponder, out var kn)
                ? ($"Kart {kn}", true)
                : cr.RaceCompetitor == null && karts.Any() ? (karts.First().Name, true): (cr.Name, false);
        }

        /// <summary>
        /// Without a race competitor, the first kart mapped to the row's transponder is used. An
        /// ILookup gives an empty sequence for an unknown key, so an unmapped transponder yields an
        /// empty array. With a race competitor, its own karts are used, but only when kartMap has
        /// any entries and the karts list is not null.
        /// </summary>
        private static KartSummaryInfo[] MapKarts(ConfirmedResult cr, ILookup<int, Kart> kartMap)
        {
            if (cr.RaceCompetitor == null) {
                var kart = kartMap[cr.Transponder].FirstOrDefault();
                return kart == null ? new KartSummaryInfo[] {} : new[] { kart.ToKartSummaryInfo() };
            }

            return kartMap.Any() && cr.RaceCompetitor.Karts != null
                ? cr.RaceCompetitor.Karts.Select(k => k.ToKartSummaryInfo()).ToArray()
                : new KartSummaryInfo[] {};
        }

        /// <summary>
        /// sessionId comes from the caller, not the penalty; the penalty's competitor must be set.
        /// </summary>
        public static CompetitorPenaltyInfo ToCompetitorPenaltyInfo(this PenaltyBase p, int sessionId)
        {
            return new CompetitorPenaltyInfo()
            {
                SessionId = sessionId,
                RaceCompetitorId = p.Competitor.Id,
                PenaltyId = p.Id,
                PenaltyType = p.Type.ToPenaltyTypeInfo(),
                PenaltyValue = p.Penalty,
                Comment = p.Comment,
                WhenApplied = p.WhenApplied,
                FormattedPenalty = p.FormattedPenalty,
                ApplyToChamp = p.ApplyToChampTable,
                ChampPenalty = p.ChampPenalty
            };
        }

        /// <summary>
        /// Each dependent session is mapped through ToSessionInfo with no session events, which
        /// leaves its end time null and its event list empty. None of them is marked as currently
        /// loaded, and the pit-stop flag comes from whether its id is in sessionsWithPitStops.
        /// </summary>
        public static SessionGroupInfo ToSessionGroupInfo(this SessionGroup grp, List<int> kartClasses, HashSet<int> sessionsWithPitStops)
        {
            return new SessionGroupInfo()
            {
                Name = grp.ToString(),
                IsDirty = grp.IsDirty,
                DependantSessions = grp.DependantSessions.Select(s => s.ToSessionInfo(Enumerable.Empty<SessionEvent>(), false, kartClasses, sessionsWithPitStops.Contains(s.Id))).ToArray()
            };
        }

        /// <summary>
        /// Without an existing session, the session and tiebreak ids fall back to 0 and the grid
        /// option to OverallBestTime. Null point-scheme lists become empty arrays. SessionType and
        /// Qualifications are read without null checks.
        /// </summary>
        public static SessionGridInfo ToSessionGridInfo(this NewRaceInfo nr, Promoter promoter)
        {
            return new SessionGridInfo()
            {
                SessionId = nr.ExistingSession == null ? 0 : nr.ExistingSession.Id,
                SessionName = nr.RaceName,
                TrackName = nr.TrackName,
                SessionTypeId = nr.SessionType.Id,
                MaxInRace = nr.MaxInRace,
                NumberOfQualifiers = nr.NumberOfQualifiers,
                GridTypeId = nr.GridType == null ? 0 : nr.GridType.Id,
                GridTiebreakId = nr.ExistingSession == null || nr.ExistingSession.GridTiebreak == null ? 0 : nr.ExistingSession.GridTiebreak.Id,
                GridOption = nr.ExistingSession == null ? GridOption.OverallBestTime : nr.ExistingSession.GridOption,
                SplitByClass = nr.SplitByClass,
                SplitBySubClass = nr.SplitBySubClass,
                ChampPointsSchemeIds = nr.ChampPointsScheme == null ? new int[] {} : nr.ChampPointsScheme.Select(x => x.Id).ToArray(),
                HeatPointsSchemeIds = nr.HeatPointsScheme == null ? new int[] {} : nr.HeatPointsScheme.Select(x => x.Id).ToArray(),
                Duration = nr.Duration == null ? null : nr.Duration.EditValue,
                Qualifications = nr.Qualifications.Select(q => q.ToQualificationInfo(promoter)).ToArray()
            };
        }

        /// <summary>
        /// Position is held zero-based and shown one-based, so 0 becomes 1. A missing registration
        /// order is flagged only when the promoter orders the first heat by entry. Removed is the
        /// inverse of IsRacing, and Breakdown is always empty here.
        /// </summary>
        public static QualificationInfo ToQualificationInfo(this Qualification q, Promoter promoter)
        {
            return new QualificationInfo
            {
                Position = q.Position + 1,
                CompetitorClassCode = q.ClassCode,
                CompetitorNumber = q.Number,
                CompetitorName = q.Name,
                CompetitorSubClassCode = q.SubClass,
                EventCompetitorId = q.EventCompetitorId,
                RaceCompetitorId = q.RaceCompetitor?.Id ?? 0,
                IsNovice = q.IsNovice,
                IsLateEntry = q.IsLateEntry,
                MissingRegistrationOrder = promoter.FirstHeatInOrderOfEntry && q.MissingRegistrationOrder,
                Removed = !q.IsRacing,
                Qualification = q.QualificationText,
                SessionIndex = q.SessionIndex,
                Percentage = q.Percentage,
                Breakdown = new string[] {}
            };
        }

        /// <summary>
        /// A null status maps to Unknown weather and track condition, and a null air temperature.
        /// </summary>
        public static WeatherStatusInfo ToWeatherStatusInfo(this WeatherStatus weather)
        {
            return new WeatherStatusInfo
            {
                Weather = weather == null ? Weather.Unknown : weather.Weather,
                AirTemp = weather?.Temperature,
                TrackCondition = weather == null ? TrackCondition.Unknown : weather.TrackCondition
            };
        }

        /// <summary>
        /// Returns zero without a duration. For a lap-counted session it returns the duration's
        /// span plus one minute; for any other unit the span is returned unchanged. For example, a
        /// span of 10 minutes gives 11 minutes when the units are laps.
        /// </summary>
        public static TimeSpan DurationInMinutes(this Session session)
        {
            if (session.Duration == null)
                return TimeSpan.Zero;

            if (session.Duration.Units == SessionDuration.Unit.Laps)
                return session.Duration.ToTimeSpan().Add(1.Minute());
            return session.Duration.ToTimeSpan();
        }
    }
}
