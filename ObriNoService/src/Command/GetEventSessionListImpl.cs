/*
 * Builds the ordered session list for one event. Several NHibernate future queries are queued
 * first: the event header, sessions with correlated subqueries, racing competitors, group
 * competitor counts, merges and breaks. They run together when the event value is first read, and
 * a raw SQL group query and a penalty query run on their own. Each session row becomes a
 * SessionListInfo with derived counts, duplicate checks and flags, sorted by scheduled start and
 * then number. Breaks are then slotted in by start time, and merges are placed after their last
 * qualifying session. If the event or any session lacks a timing UUID, one is assigned through a
 * separate update session after the response is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using RaceManagement.Core.Data.NHibernate;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Incidents;
using RaceManagement.Core.Model.SessionTypes;
using ObriNo.Core.Enums;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command handler that turns the args' EventId into a Response listing sessions, breaks and
    /// merge placeholders for that event.
    /// </summary>
    public class GetEventSessionListImpl : CommandImplBase<GetEventSessionListArgs, GetEventSessionListArgs.Response>
    {
        /// <summary>
        /// Read session used for every query in Execute; it is the only session disposed in
        /// Dispose.
        /// </summary>
        private readonly IReadOnlySession _nhSession;
        /// <summary>
        /// Used only by UpdateMissingTimingUuids, inside its own transaction.
        /// </summary>
        private readonly ISession _nhUpdateSession;
        /// <summary>
        /// Read only to find which session the timing engine currently has loaded.
        /// </summary>
        private readonly ITimingEngine _timingEngine;

        public GetEventSessionListImpl(IReadOnlySession nhSession, ISession nhUpdateSession, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _nhUpdateSession = nhUpdateSession;
            _timingEngine = timingEngine;
        }

        // Custom DTO since entity has limits on activated collections via NHibernate
        private class EventDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public DateTime Date { get; set; }
            public DateTime EndDate { get; set; }
            public EventType EventType { get; set; }
            /// <summary>
            /// A null value here makes Execute generate and store a new event UUID.
            /// </summary>
            public Guid? TimingUuid { get; set; }
        }

        /// <summary>
        /// Flat projection target for AliasToBean, so each property name must match an alias set in
        /// the session query; properties with no alias keep their defaults.
        /// </summary>
        private class SessionListDto
        {
            public SessionListTypeInfo Type { get; set; }
            public int EventId { get; set; }
            public DateTime EventDate { get; set; }
            public string EventName { get; set; }
            public EventType EventType { get; set; }
            public int Id { get; set; }
            public Guid? TimingUuid { get; set; }
            public string Name { get; set; }
            public int Number { get; set; }
            public int SessionTypeId { get; set; }
            public string SessionTypeCode { get; set; }
            public string SessionTypeName { get; set; }
            public int? RaceNumber { get; set; }
            public RaceStatus Status { get; set; }
            public SessionDuration Duration { get; set; }
            public DateTime? ScheduledStartTime { get; set; }
            public DateTime? ActualStartTime { get; set; }
            /// <summary>
            /// Filled from a subquery taking the earliest chequered-flag SessionEvent time; it
            /// stays null when the session has none.
            /// </summary>
            public DateTime? EndTime { get; set; }
            public DateTime? LastPrintTime { get; set; }
            public DateTime? LastIssued { get; set; }
            public DateTime? GridLastGenerated { get; set; }
            public int ResultVersion { get; set; }
            public bool ExpectAllInGroups { get; set; }
            public bool AllCompetitorsQualify { get; set; }
            public bool AutoAssignTransponders { get; set; }
            public int? GridTypeId { get; set; }
            /// <summary>
            /// Number of Heat-type point schemes on the session; any value above zero sets
            /// HasGridPoints.
            /// </summary>
            public int GridPointsCount { get; set; }
            public bool ResultAmended { get; set; }
            public int? RepechageSessionId { get; set; }
            /// <summary>
            /// Holds a row count of sessions in the event that name this one as their repechage,
            /// not a true/false flag.
            /// </summary>
            public int IsRepechage { get; set; }
            public bool DisableWebResults { get; set; }
            public InvestigatoryState TechnicalState { get; set; }
            public InvestigatoryState SportingState { get; set; }

            /// <summary>
            /// Only Final and FinalB count; this feeds the HasAllCompetitors rule.
            /// </summary>
            public bool IsFinal()
            {
                return SessionTypeId == SessionTypeEnum.Final || SessionTypeId == SessionTypeEnum.FinalB;
            }

            /// <summary>
            /// Practice, Qualifying and Grid are not races. Any session type id not listed here
            /// throws, and since Execute calls this for every session, one unknown type fails the
            /// whole request.
            /// </summary>
            public bool IsRace()
            {
                switch (SessionTypeId)
                {
                    case SessionTypeEnum.Practice:
                    case SessionTypeEnum.Qualifying:
                    case SessionTypeEnum.Grid:
                        return false;
                    case SessionTypeEnum.HeatA:
                    case SessionTypeEnum.HeatB:
                    case SessionTypeEnum.Final:
                    case SessionTypeEnum.Warmup:
                    case SessionTypeEnum.FinalB:
                    case SessionTypeEnum.Quickfire:
                    case SessionTypeEnum.Transition:
                        return true;
                    default:
                        throw new InvalidOperationException(string.Format("Unknown session type {0}", SessionTypeId));
                }
            }
        }

        private class SessionCompetitorDto
        {
            public int SessionId { get; set; }
            public int RaceCompetitorId { get; set; }
            public int EventCompetitorId { get; set; }
            public string CompetitorNumber { get; set; }
            public int PersonalTx { get; set; }
            public int HireTx { get; set; }
            /// <summary>
            /// A hire transponder overrides the personal one, and 0 means none. For example, HireTx
            /// 0 with PersonalTx 1234 gives 1234, while HireTx 55 gives 55.
            /// </summary>
            public int TxNumber
            {
                get
                {
                    if (HireTx != 0)
                    {
                        return HireTx;
                    }

                    return PersonalTx;
                }
            }
        }

        public override GetEventSessionListArgs.Response Execute(GetEventSessionListArgs args)
        {
            var eventId = args.EventId;

            Event e = null;
            EventDto eDto = null;
            // The alias variables e and eDto stay null; they are only read inside expressions to
            // name columns. FutureValue defers the query until .Value is read.
            var eventFuture = _nhSession.QueryOver(() => e)
                .Where(() => e.Id == eventId)
                .SelectList(eic => eic
                    .Select(() => e.Id).WithAlias(() => eDto.Id)
                    .Select(() => e.Name).WithAlias(() => eDto.Name)
                    .Select(() => e.Date).WithAlias(() => eDto.Date)
                    .Select(() => e.EndDate).WithAlias(() => eDto.EndDate)
                    .Select(() => e.EventType).WithAlias(() => eDto.EventType)
                    .Select(() => e.TimingUuid).WithAlias(() => eDto.TimingUuid)
                )
                .TransformUsing(Transformers.AliasToBean<EventDto>())
                .FutureValue<EventDto>();

            // Sessions
            Session s = null;
            // The session query joins type and event and adds three correlated subqueries:
            // earliest chequered flag, count of sessions pointing here as repechage, and count of
            // heat point schemes.
            SessionTypeBase st = null;
            SessionListDto slDto = null;
            SessionPointScheme hps = null;
            var ssFuture = _nhSession.QueryOver(() => s)
                .JoinAlias(() => s.SessionType, () => st)
                .JoinAlias(() => s.Event, () => e)
                .Where(() => e.Id == eventId)
                .SelectList(eic => eic
                    .Select(() => s.Id).WithAlias(() => slDto.Id)
                    .Select(() => s.TimingUuid).WithAlias(() => slDto.TimingUuid)
                    .Select(() => s.Name).WithAlias(() => slDto.Name)
                    .Select(() => s.Number).WithAlias(() => slDto.Number)
                    .Select(() => s.RaceNumber).WithAlias(() => slDto.RaceNumber)
                    .Select(() => e.Id).WithAlias(() => slDto.EventId)
                    .Select(() => e.Date).WithAlias(() => slDto.EventDate)
                    .Select(() => e.Name).WithAlias(() => slDto.EventName)
                    .Select(() => e.EventType).WithAlias(() => slDto.EventType)
                    .Select(() => s.Status).WithAlias(() => slDto.Status)
                    .Select(() => s.ExpectAllInGroups).WithAlias(() => slDto.ExpectAllInGroups)
                    .Select(() => s.AllCompetitorsQualify).WithAlias(() => slDto.AllCompetitorsQualify)
                    .Select(() => s.AutoAssignTx).WithAlias(() => slDto.AutoAssignTransponders)
                    .Select(() => s.ResultAmended).WithAlias(() => slDto.ResultAmended)
                    .Select(() => s.Duration).WithAlias(() => slDto.Duration)
                    .Select(() => s.ScheduledStartTime).WithAlias(() => slDto.ScheduledStartTime)
                    .Select(() => s.RaceStartTime).WithAlias(() => slDto.ActualStartTime)
                    .Select(() => s.LastPrinted).WithAlias(() => slDto.LastPrintTime)
                    .Select(() => s.LastIssued).WithAlias(() => slDto.LastIssued)
                    .Select(() => s.GridLastGenerated).WithAlias(() => slDto.GridLastGenerated)
                    .Select(() => s.ResultVersion).WithAlias(() => slDto.ResultVersion)
                    .Select(() => s.DisableWebResults).WithAlias(() => slDto.DisableWebResults)
                    .Select(() => st.Id).WithAlias(() => slDto.SessionTypeId)
                    .Select(() => st.Code).WithAlias(() => slDto.SessionTypeCode)
                    .Select(() => st.Name).WithAlias(() => slDto.SessionTypeName)
                    .Select(() => s.GridType.Id).WithAlias(() => slDto.GridTypeId)
                    .Select(() => s.Repechage.Id).WithAlias(() => slDto.RepechageSessionId)
                    .Select(() => s.TechnicalState).WithAlias(() => slDto.TechnicalState)
                    .Select(() => s.SportingState).WithAlias(() => slDto.SportingState)
                    .SelectSubQuery(QueryOver.Of<SessionEvent>()
                        .Where(se => se.Session.Id == s.Id)
                        .And(se => se.Type == SessionEventType.ChequeredFlag)
                        .Select(se => se.EventDateTime)
                        .OrderBy(se=>se.EventDateTime).Asc
                        .Take(1)).WithAlias(() => slDto.EndTime)
                    .SelectSubQuery(QueryOver.Of<Session>()
                        .Where(rs => rs.Event.Id == eventId)
                        .And(rs => rs.Repechage.Id == s.Id)
                        .ToRowCountQuery()).WithAlias(() => slDto.IsRepechage)
                    .SelectSubQuery(QueryOver.Of<Session>()
                        .JoinAlias(s1 => s1.PointSchemes, () => hps)
                        .Where(s1 => s1.Id == s.Id)
                        .And(() => hps.PointSchemeType ==
                                   PointSchemeType.Heat)
                        .ToRowCountQuery()).WithAlias(() => slDto.GridPointsCount))
                .TransformUsing(Transformers.AliasToBean<SessionListDto>())
                .Future<SessionListDto>();

            // Competitors
            RaceCompetitor rc = null;
            // Only race competitors that are not removed and whose event competitor is racing are
            // counted. This feeds duplicate detection and the non-group competitor count.
            Competitor comp = null;
            EventCompetitor ec = null;
            SessionCompetitorDto scDto = null;
            var competitorsFuture = _nhSession.QueryOver(() => rc)
                .JoinAlias(() => rc.Session, () => s)
                .JoinAlias(() => rc.EventCompetitor, () => ec)
                .JoinAlias(() => ec.Competitor, () => comp)
                .Where(() => s.Event.Id == eventId)
                .And(() => rc.Removed == false)
                .And(() => ec.IsRacing)
                .SelectList(list => list
                    .Select(() => s.Id).WithAlias(() => scDto.SessionId)
                    .Select(() => rc.Id).WithAlias(() => scDto.RaceCompetitorId)
                    .Select(() => ec.Id).WithAlias(() => scDto.EventCompetitorId)
                    .Select(() => comp.Number).WithAlias(() => scDto.CompetitorNumber)
                    .Select(() => comp.PersonalTransponder).WithAlias(() => scDto.PersonalTx)
                    .Select(() => ec.HireTransponder).WithAlias(() => scDto.HireTx)
                )
                .TransformUsing(Transformers.AliasToBean<SessionCompetitorDto>())
                .Future<SessionCompetitorDto>();

            // Group competitor count query, this needs to be the sum of all competitors in a session
            var groupCompetitorCountsFuture = _nhSession.QueryOver(() => e)
                .JoinAlias(() => e.EventCompetitors, () => ec)
                .Where(() => e.Id == eventId)
                .And(() => ec.IsRacing)
                .SelectList(x => x.SelectGroup(() => ec.Group.Id).SelectCount(() => ec.Id))
                .Future<object[]>();

            // The join on Events filters merges to those including this event, and the eager fetch
            // loads each merge's Events collection in the same query.
            Event mergeEvent = null;
            var merges = _nhSession.QueryOver<Merge>()
                .JoinAlias(m => m.Events, () => mergeEvent)
                .Where(() => mergeEvent.Id == args.EventId)
                .Fetch(m => m.Events).Eager
                .Future();

            var breaks = _nhSession.QueryOver<Break>().Where(b => b.Event.Id == args.EventId).Future();

            // When no race is loaded, 0 is used, so IsCurrentlyLoadedSession matches only a
            // session whose id is 0.
            var currentSessionId = _timingEngine.Race?.Id ?? 0;

            // Reading Value runs all pending futures on this session as one batch, including the
            // merges and breaks.
            var eDtoResult = eventFuture.Value;

            // This raw SQL query runs on its own, immediately. Each row holds session id, group id
            // and race class id, converted with Convert.ToInt32 because the driver's column types
            // are not fixed here.
            var groupsForSessions = _nhSession.CreateSQLQuery(
                @"select s.Id, gs.CompetitorGroupId, g.RaceClassId from CompetitorGroup g join CompetitorGroupToSession gs on gs.CompetitorGroupId = g.id join Session s on s.id = gs.SessionId where g.Eventid = :eventId; ")
                    .SetParameter("eventId", eventId)
                    .List<object[]>();

            // Maps session id to its group rows; sessions without groups are simply absent and get
            // an empty list later.
            var groupsBySession = groupsForSessions
                .ToLookup(g => Convert.ToInt32(g[0]))
                .ToDictionary(
                    x => x.Key,
                    x => x.ToList());

            // Maps session id to its racing competitors; sessions with none are absent from the
            // dictionary.
            var competitorLookup = competitorsFuture
                .ToLookup(x => x.SessionId)
                .ToDictionary(
                    x => x.Key,
                    x => x.ToList());

            // Maps group id to its racing event competitor count. A null group id converts to key
            // 0.
            var groupCompetitorCounts = groupCompetitorCountsFuture
                .ToDictionary(
                    x => Convert.ToInt32(x[0]),
                    x => Convert.ToInt32(x[1]));

            // Do initial get of a DTO
            var slList = ssFuture.ToList();

            // Holds both the session that has a repechage and the repechage session itself. For
            // example, session 10 with RepechageSessionId 12 adds 10 and 12, which removes both
            // from the final-based HasAllCompetitors rule.
            var repechargeSessions = new HashSet<int>(slList.Where(ses => ses.RepechageSessionId.HasValue)
                .Select(ses => new[] {ses.Id, ses.RepechageSessionId.Value}).SelectMany(x => x));

            var missingEventUuid = eDtoResult.TimingUuid == null;
            // Collected now but applied only after the response is built, so generated UUIDs never
            // appear in this response.
            var sessionsWithMissingUuids = slList.Where(sn => !sn.TimingUuid.HasValue).Select(sn => sn.Id).ToList();

            // Unapplied penalties
            var unappliedPenalties =
                _nhSession.QueryOver<IncidentDecision>()
                    .Where(
                        d =>
                        d.Event.Id == eventId &&
                        d.PenaltyType != IncidentPenaltyType.OfficialNotice &&
                        ((!d.Archived && d.TimeAppliedInTimingUtc == null) || (d.Archived && d.Penalty != null))).List()
                    .ToLookup(
                        d => d.Session.Id);

            // Projects each session row to a SessionListInfo, combining it with the group,
            // competitor, count and penalty data by session id.
            var sessionInfos = slList.Select(slr =>
                {
                    List<object[]> groupRows;
                    // Each tuple is (group id, race class id); these fill GroupIds and ClassIds in
                    // matching order.
                    var groups = groupsBySession.TryGetValue(slr.Id, out groupRows)
                        ? groupRows.Select(x => Tuple.Create(Convert.ToInt32(x[1]), Convert.ToInt32(x[2]))).ToList()
                        : new List<Tuple<int, int>>();

                    var hasDuplicateTransponders = false;
                    var hasDuplicateNumbers = false;
                    List<SessionCompetitorDto> competitors;
                    if (competitorLookup.TryGetValue(slr.Id, out competitors))
                    {
                        // Transponder 0 and blank numbers are ignored. For example, two
                        // competitors both resolving to TxNumber 1234 set the flag, while two with
                        // no transponder do not.
                        hasDuplicateTransponders = competitors.Where(x => x.TxNumber > 0)
                            .ToLookup(x => x.TxNumber)
                            .Any(x => x.Count() > 1);
                        hasDuplicateNumbers = competitors.Where(x => !string.IsNullOrWhiteSpace(x.CompetitorNumber))
                            .ToLookup(x => x.CompetitorNumber)
                            .Any(x => x.Count() > 1);
                    }
                    else
                    {
                        competitors = new List<SessionCompetitorDto>();
                    }

                    // Group-based sessions sum the event competitors in their groups and skip
                    // groups with no count. For example, groups 3 and 7 with counts 8 and 5 give
                    // 13. Other sessions use the race competitor rows. GetState still receives the
                    // race competitor count in both cases.
                    var numberOfCompetitors = slr.ExpectAllInGroups
                        ? groups.Where(gm => groupCompetitorCounts.ContainsKey(gm.Item1))
                            .Sum(gm => groupCompetitorCounts[gm.Item1])
                        : competitors.Count;

                    // In HasAllCompetitors, && binds tighter than ||, so the repechage exclusion
                    // only limits the final branch. For example, a Final in the repechage set with
                    // both flags false gives false, while ExpectAllInGroups true gives true
                    // whatever the type. A null Duration becomes an empty string.
                    return new SessionListInfo
                    {
                        Type = SessionListTypeInfo.Session,
                        EventId = slr.EventId,
                        EventDate = slr.EventDate,
                        EventName = slr.EventName,
                        EventType = slr.EventType,
                        Id = slr.Id,
                        Name = slr.Name,
                        Number = slr.Number,
                        SessionTypeId = slr.SessionTypeId,
                        SessionTypeCode = slr.SessionTypeCode,
                        SessionTypeName = slr.SessionTypeName,
                        IsRace = slr.IsRace(),
                        RaceNumber = slr.RaceNumber,
                        FullName = Session.FormatFullName(slr.Name, slr.RaceNumber),
                        Status = slr.Status.MapStatus(),
                        State = Session.GetState(slr.Status, competitors.Count, slr.ExpectAllInGroups,
                            slr.AutoAssignTransponders,
                            hasDuplicateTransponders,
                            hasDuplicateNumbers),
                        NumberOfCompetitors = numberOfCompetitors,
                        AutoAssignTransponders = slr.AutoAssignTransponders,
                        EndTime = slr.EndTime,
                        LastPrintTime = slr.LastPrintTime,
                        LastIssued = slr.LastIssued,
                        GridLastGenerated = slr.GridLastGenerated,
                        ResultVersion = slr.ResultVersion,
                        ActualStartTime = slr.ActualStartTime,
                        Duration = slr.Duration == null ? string.Empty : slr.Duration.EditValue,
                        GridTypeId = slr.GridTypeId,
                        HasGridPoints = slr.GridPointsCount > 0,
                        IsCurrentlyLoadedSession = slr.Id == currentSessionId,
                        ScheduledStartTime = slr.ScheduledStartTime,
                        GroupIds = groups.Select(x => x.Item1).ToArray(),
                        ClassIds = groups.Select(x => x.Item2).ToArray(),
                        HasAllCompetitors =
                            slr.ExpectAllInGroups || slr.AllCompetitorsQualify || slr.IsFinal() && !repechargeSessions.Contains(slr.Id),
                        DisableWebResults = slr.DisableWebResults,
                        TechnicalState = slr.TechnicalState,
                        SportingState = slr.SportingState,
                        CombinedInvestigatoryState = Session.CombinedInvestigatoryState(slr.TechnicalState, slr.SportingState),
                        HasUnappliedDecisions = unappliedPenalties[slr.Id].Any()
                    };
                })
                .OrderBy(x => x.ScheduledStartTime)
                .ThenBy(x => x.Number)
                .ToList();

            // Add breaks where necessary
            foreach (var @break in breaks.GetEnumerable())
            {
                // Find where to insert
                var i = 0;
                // Advances while the break starts after the entry's start time, so the break lands
                // before the first entry starting at or after it. For example, entries at 09:00,
                // 10:00 and 11:00 with a break at 10:30 give i = 2. A null ScheduledStartTime
                // compares false and stops the scan there, and breaks inserted earlier take part
                // in later scans.
                for (; i < sessionInfos.Count && @break.StartTime > sessionInfos[i].ScheduledStartTime; i++)
                {

                }

                // The duration is derived from the break's end minus start, formatted through
                // SessionDuration like the session durations.
                var breakInfo = new SessionListInfo
                {
                    Id = @break.Id,
                    Type = SessionListTypeInfo.Break,
                    Name = @break.Name,
                    FullName = @break.Name,
                    ScheduledStartTime = @break.StartTime,
                    EndTime = @break.EndTime,
                    Duration = SessionDuration.WithTime(@break.EndTime.Subtract(@break.StartTime)).EditValue
                };

                // Appends when the break starts after every entry, or when the list is empty.
                if (i >= sessionInfos.Count)
                {
                    sessionInfos.Add(breakInfo);
                }
                else
                {
                    sessionInfos.Insert(i, breakInfo);
                }
            }

            // Add merged events as placeholders
            foreach (var merge in merges.GetEnumerable())
            {
                // q defaults to the list length, so a merge whose qualifying sessions are all
                // absent is appended at the end. The backward scan finds the last entry that is a
                // Session with a qualifying id, and only Session entries match, so break ids
                // cannot collide with session ids.
                var q = sessionInfos.Count;
                for (var ix = sessionInfos.Count - 1; ix >= 0; ix--)
                {
                    if (merge.QualifyingSessions.Any(x => sessionInfos[ix].Type == SessionListTypeInfo.Session && x.Id == sessionInfos[ix].Id))
                    {
                        q = ix + 1;
                        break;
                    }
                }

                // The last entry, or null for an empty list, is passed as the neighbouring entry.
                if (q >= sessionInfos.Count)
                {
                    sessionInfos.Add(merge.ToSessionListInfo(eDtoResult.Id, eDtoResult.Date, eDtoResult.EventType,
                        eDtoResult.Name, sessionInfos.LastOrDefault()));
                }
                else if (q == 0)
                {
                    sessionInfos.Insert(0, merge.ToSessionListInfo(eDtoResult.Id, eDtoResult.Date, eDtoResult.EventType,
                        eDtoResult.Name, sessionInfos.FirstOrDefault()));
                }
                else
                {
                    // The entry just before the insertion point, which is the matched qualifying
                    // session, is passed as the neighbour.
                    sessionInfos.Insert(q, merge.ToSessionListInfo(eDtoResult.Id, eDtoResult.Date, eDtoResult.EventType,
                        eDtoResult.Name, sessionInfos[q-1]));
                }
            }
            
            // IsMultiDayEvent compares full DateTime values, so an EndDate later on the same day
            // also counts.
            var result = new GetEventSessionListArgs.Response
            {
                EventName = eDtoResult.Name,
                IsMultiDayEvent = eDtoResult.EndDate > eDtoResult.Date,
                StartDate = eDtoResult.Date,
                EndDate = eDtoResult.EndDate,
                Sessions = sessionInfos.ToArray()
            };

            // The update runs only when something is missing, so the common case makes no write.
            if (missingEventUuid || sessionsWithMissingUuids.Count > 0)
            {
                UpdateMissingTimingUuids(eventId, missingEventUuid, sessionsWithMissingUuids);
            }

            return Success(result);
        }

        /// <summary>
        /// Writes a fresh GUID in the hyphenated "D" format for the event and for each listed
        /// session, with a new value per row, inside one transaction. The coalesce keeps any UUID
        /// another writer stored after the read, so an existing value is never overwritten.
        /// </summary>
        private void UpdateMissingTimingUuids(int eventId, bool missingEventUuid, List<int> sessionsWithMissingUuids)
        {
            using var tran = _nhUpdateSession.BeginTransactionEx();

            if (missingEventUuid)
            {
                _nhUpdateSession.CreateQuery("update Event e set TimingUuid = coalesce(e.TimingUuid, :newId) where e.Id = :eventId")
                    .SetInt32("eventId", eventId)
                    .SetString("newId", Guid.NewGuid().ToString("D"))
                    .ExecuteUpdate();
            }

            foreach (var s in sessionsWithMissingUuids)
            {
                _nhUpdateSession.CreateQuery(
                    "update Session s set TimingUuid = coalesce(s.TimingUuid, :newId) where s.Id = :sessionId")
                    .SetInt32("sessionId", s)
                    .SetString("newId", Guid.NewGuid().ToString("D"))
                    .ExecuteUpdate();
            }

            // Commit is reached only if every update succeeded; an exception leaves the
            // transaction uncommitted when the using block disposes it.
            tran.Commit();
        }

        /// <summary>
        /// Disposes only the read session; the update session and timing engine are left to their
        /// owners.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }


    }
}
