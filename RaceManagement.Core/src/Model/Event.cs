/*
 * Models one race meeting as an entity that owns its competitor entries, competitor groups,
 * sessions, merges, breaks, championships and officials. It keeps them in private collections
 * exposed as read-only sequences, and changes them through Add/Remove methods that also keep
 * related data in step: back references, group registration and session numbering. On top of that
 * state it finds sessions by grid key or class code and chains dependant sessions that need new
 * grids. It also hands out hire transponders, aggregates heat and team results from confirmed
 * session and merge results, and builds the public results address from promoter settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Core.Model
{
    public class Event : IEntity
    {
        /// <summary>
        /// Each new instance gets passing-based timing and a fresh random timing identifier; the
        /// identifier's setter is protected, so outside code can't replace it afterwards.
        /// </summary>
        public Event()
        {
            PrimaryTimingSource = TimingSource.Passing;
            TimingUuid = Guid.NewGuid();
        }

        /// <summary>
        /// Entries linking competitors to this event; AddEventCompetitor, AddCompetitor and
        /// RemoveCompetitor are the only members here that change this list.
        /// </summary>
        private readonly IList<EventCompetitor> _eventCompetitors = new List<EventCompetitor>();
        /// <summary>
        /// A hash set, so adding a championship that is already present (by its equality) leaves
        /// the set unchanged.
        /// </summary>
        private readonly ICollection<Championship> _championships = new HashSet<Championship>();
        /// <summary>
        /// List order is the running order: MoveUp, MoveDown and RemoveSession keep each session's
        /// Number in step with its position here.
        /// </summary>
        private readonly IList<Session> _sessions = new List<Session>();
        private readonly IList<Merge> _merges = new List<Merge>();
        private readonly IList<Break> _breaks = new List<Break>();
        private readonly IList<CompetitorGroup> _groups = new List<CompetitorGroup>();
        private readonly IList<EventOfficial> _officials = new List<EventOfficial>();

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual Promoter Promoter { get; set; }
        public virtual EventType EventType { get; set; }
        public virtual string BookingEventId { get; set; }
        public virtual string BookingEventUri { get; set; }
        public virtual EventSource BookingEventSource { get; set; }
        public virtual bool PublishResultsToWeb { get; set; }
        public virtual string ResultsEventCode { get; set; }

        public virtual string ResultsChampCode
        {
            get
            {
                // Picks the championship code used most often among listed championships that have
                // rounds and a non-blank code. Example: codes A, A, B give A. Ties go to whichever
                // code the lookup meets first. With no qualifying championship, the event year's
                // digits are used instead.
                return Championships.Where(c => c.ShowInList && c.NumberOfRounds > 0 && !string.IsNullOrWhiteSpace(c.ChampionshipCode))
                    .Select(x => x.ChampionshipCode)
                    .ToLookup(x => x)
                    .OrderByDescending(x => x.Count()).Select(x => x.Key)
                    .FirstOrDefault() ?? Date.Year.ToString();
            }
        }

        public virtual bool ShowInWebsiteEventList { get; set; }
        public virtual KartAssignmentType KartAssignmentType { get; set; }
        public virtual bool RetainKartAcrossSessions { get; set; }
        public virtual EventCompetitorType CompetitorType { get; set; }

        public virtual bool HasCompetitor(Competitor competitor)
        {
            // Matches by the competitor's Equals, not by Id, unlike the Id checks in
            // AddEventCompetitor and AddCompetitor.
            return _eventCompetitors.Any(ec => ec.Competitor.Equals(competitor));
        }

        public virtual Track Track { get; set; }
        public virtual bool IsArriveAndDriveEvent { get; set; }
        public virtual bool IsTeamEvent { get; set; }
        public virtual DateTime CreatedDateTime { get; set; }
        public virtual DateTime? LastImportDateTime { get; set; }
        public virtual string UkartEventId { get; set; }
        public virtual bool PublishScheduledStartTimes { get; set; }
        public virtual bool PublishSessionRunningTime { get; set; }
        public virtual bool PublishNotifications { get; set; }
        public virtual string LiveTimingAccountName { get; set; }

        public virtual IEnumerable<CompetitorGroup> Groups => _groups;

        /// <summary>
        /// True only for the three named booking sources; any other source, including the default
        /// enum value, gives false.
        /// </summary>
        public virtual bool CompleteEventRequired => BookingEventSource == EventSource.MotorsportsHub
                                                    || BookingEventSource == EventSource.ESP
                                                    || BookingEventSource == EventSource.EzCAMS;

        /// <summary>
        /// Returns one entry per distinct combination of groups that share a heat session, plus a
        /// single-group entry for each group that no heat uses.
        /// </summary>
        public virtual IEnumerable<Tuple<string, List<CompetitorGroup>>> GetHeatGroups()
        {
            var heatGroups = new Dictionary<string, List<CompetitorGroup>>();

            foreach (Session s in Sessions.Where(s => s.SessionType.Id == SessionTypeEnum.Heat))
            {
                // Sorting by Id makes the joined key the same whatever order the session lists its
                // groups in, so two heats with the same groups collapse into one entry.
                var g = s.Groups.OrderBy(g => g.Id).ToList();
                if (g.Count <= 0) continue;
                
                // Example: groups "Junior" and "Senior" (in Id order) give the key "Junior /
                // Senior"; a later heat with the same key overwrites the same list.
                var sg = string.Join(" / ", g.Select(g => g.Name));
                heatGroups[sg] = g;
            }

            var used = heatGroups.Values.SelectMany(x => x);
            // Except uses the groups' equality; every group already covered by a heat combination
            // is left out here.
            var missing = Groups.Except(used);
            foreach (CompetitorGroup g in missing)
            {
                // Dictionary.Add throws if a lone group's name equals a key already present, such
                // as another single group's name or a one-group heat key.
                heatGroups.Add(g.Name, new List<CompetitorGroup>() { g});
            }

            return heatGroups.Select(x => new Tuple<string, List<CompetitorGroup>>(x.Key, x.Value));
        }

        public virtual void AddGroup(CompetitorGroup group)
        {
            _groups.Add(group);
        }

        public virtual void RemoveGroup(CompetitorGroup group)
        {
            _groups.Remove(group);
        }

        public virtual IEnumerable<Championship> Championships => _championships;

        public virtual void AddChampionships(IEnumerable<Championship> championships)
        {
            foreach (Championship c in championships) _championships.Add(c);
        }

        public virtual void RemoveChampionship(Championship championship)
        {
            _championships.Remove(championship);
        }

        /// <summary>
        /// Moves the event from one championship to another and re-points every entry whose
        /// competitor belonged to the old championship. It returns the old competitor objects, in
        /// entry order.
        /// </summary>
        public virtual IEnumerable<Competitor> SwitchChampionship(Championship from, Championship to)
        {
            RemoveChampionship(from);
            AddChampionships(new []{to});

            var competitors = new List<Competitor>();
            // Matches the old championship by Id, so this works even when the passed object is a
            // different instance of the same stored championship.
            foreach (EventCompetitor ec in EventCompetitors.Where(c => c.Competitor.Championship.Id == from.Id))
            {
                Competitor oc = ec.Competitor;
                competitors.Add(oc);
                // Reuses a competitor already in the target championship when MatchCompetitor
                // pairs it with the old one; otherwise a copy is made below.
                Competitor c = to.Competitors.FirstOrDefault(x => MatchCompetitor(x, oc));
                if (c == null)
                {
                    // The copy carries over identity, class and transponder fields but is not
                    // given a championship or Id here; to.AddCompetitor attaches it to the target.
                    c = new Competitor
                    {
                        Name = oc.Name,
                        Number = oc.Number,
                        RaceClass = oc.RaceClass,
                        SubClass = oc.SubClass,
                        CountryCode = oc.CountryCode,
                        ExternalId = oc.ExternalId,
                        IsKart = oc.IsKart,
                        IsNovice = oc.IsNovice,
                        LicenseNumber = oc.LicenseNumber,
                        PersonalTransponder = oc.PersonalTransponder,
                        Picture = oc.Picture,
                        WasImported = oc.WasImported
                    };

                    to.AddCompetitor(c);
                }

                ec.Competitor = c;
            }

            return competitors;
        }

        /// <summary>
        /// Tries three rules in order: equal non-blank external ids; equal non-blank licence
        /// numbers ignoring case; or, when neither side has an external id, exactly equal names. A
        /// blank licence on the existing competitor never matches by licence.
        /// </summary>
        private static bool MatchCompetitor(Competitor old, Competitor nc)
        {
            if (!string.IsNullOrWhiteSpace(old.ExternalId) && old.ExternalId == nc.ExternalId) return true;
            if (!string.IsNullOrWhiteSpace(old.LicenseNumber) && string.Equals(old.LicenseNumber, nc.LicenseNumber, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(old.ExternalId) && string.IsNullOrWhiteSpace(nc.ExternalId) && old.Name.Equals(nc.Name)) return true;
            return false;
        }

        public virtual IEnumerable<Session> Sessions => _sessions;
        public virtual IEnumerable<Merge> Merges => _merges;
        public virtual IEnumerable<Break> Breaks => _breaks;
        public virtual IEnumerable<EventCompetitor> EventCompetitors => _eventCompetitors;
        public virtual DateTime? ScheduledStartTime { get; set; }
        public virtual DateTime? ScheduledEndTime { get; set; }
        public virtual SessionDuration DefaultRunDuration { get; set; }
        public virtual bool? RunSeparateSessions { get; set; }
        public virtual TimeSpan? DelayBetweenSessions { get; set; }
        public virtual TimeSpan? HideCompetitorsAfter { get; set; }
        public virtual NumberDisplayMode NumberDisplayMode { get; set; }
        public virtual bool UseTransponderMap { get; set; }
        public virtual bool? ShowGridGeneration { get; set; }
        public virtual bool IsDeleted { get; set; }

        public virtual IList<EventOfficial> Officials => _officials;

        public virtual string EventReportImageFullName { get; set; }
        public virtual string EventReportFooterImage { get; set; }
        public virtual DateTime? LastWebUpload { get; set; }
        public virtual bool AutoPrintResult { get; set; }
        public virtual bool AutoPrintLaptimes { get; set; }
        public virtual TimingSource PrimaryTimingSource { get; set; }
        public virtual string GridTemplateDirectory { get; set; }
        public virtual GrandPrixGridCalculationType GrandPrixFinalGridType { get; set; }
        /// <summary>
        /// Protected setter: only the constructor or a subclass can assign it.
        /// </summary>
        public virtual Guid? TimingUuid { get; protected set; }
        public virtual DateTime? LastSync { get; set; }
        public virtual int LastSyncHash { get; set; }
        public virtual bool QueuedForSync { get; set; }
        public virtual double QualifyingSessionPercentageThreshold { get; set; }
        
        public virtual string GetEventReportHeaderImage()
        {
            // The event's own header image wins when it is set; otherwise the promoter's is used,
            // which needs Promoter to be set.
            return !string.IsNullOrWhiteSpace(EventReportImageFullName) ? EventReportImageFullName : Promoter.ReportImageFullName;
        }

        public virtual double? GetReportHeaderHeight()
        {
            return Promoter.ReportHeaderHeight;
        }

        public virtual string GetEventReportFooterImage()
        {
            // Same fallback as the header image: the event's footer if non-blank, else the
            // promoter's.
            return !string.IsNullOrWhiteSpace(EventReportFooterImage) ? EventReportFooterImage : Promoter.ReportFooterImage;
        }

        public virtual IEnumerable<EventCompetitor> GetEventCompetitors(CompetitorGroup group)
        {
            return GetEventCompetitors(new[] { group });
        }

        public virtual IEnumerable<GridSettings> GridSettings { get; protected set; }

        public virtual IEnumerable<EventCompetitor> GetEventCompetitors(IEnumerable<CompetitorGroup> groups)
        {
            // Groups that are both unsaved (Id 0) are compared with Equals; otherwise groups are
            // compared by Id alone. An unsaved group therefore never matches a saved one. Unlike
            // GetGroupCompetitors, this does not filter on IsRacing.
            return EventCompetitors.Where(x => groups.Any(g => x.Group.Id == 0 && g.Id == 0 ? Equals(x.Group, g) : x.Group.Id == g.Id));
        }

        public virtual IEnumerable<EventCompetitor> GetEvenCompetitors(CompetitorGroup group)
        {
            return GetEvenCompetitors(new[] { group });
        }

        public virtual IEnumerable<EventCompetitor> GetEvenCompetitors(IEnumerable<CompetitorGroup> groups)
        {
            // Filters the group entries by the parity of the entry number, using the IsEven
            // extension on Number.
            return GetEventCompetitors(groups).Where(ec => ec.Number.IsEven());
        }

        public virtual IEnumerable<EventCompetitor> GetOddCompetitors(CompetitorGroup group)
        {
            return GetOddCompetitors(new[] { group });
        }

        public virtual IEnumerable<EventCompetitor> GetOddCompetitors(IEnumerable<CompetitorGroup> groups)
        {
            return GetEventCompetitors(groups).Where(ec => ec.Number.IsOdd());
        }

        public virtual IEnumerable<EventCompetitor> GetGroupCompetitors(CompetitorGroup group)
        {
            // Only racing entries are returned, and groups are matched purely by Id, so two
            // unsaved groups with Id 0 count as the same group here.
            return EventCompetitors.Where(ec => ec.IsRacing && ec.Group.Id == group.Id);
        }

        public virtual IEnumerable<EventCompetitor> GetGroupCompetitors(IEnumerable<CompetitorGroup> groups)
        {
            return EventCompetitors.Where(ec => ec.IsRacing && groups.Any(g => ec.Group.Id == g.Id));
        }

        public virtual IReadOnlyCollection<Session> FindSessionsForGroups(IEnumerable<CompetitorGroup> groups)
        {
            // A session matches when any underscore-separated part of its grid key, including the
            // first part, equals the race class code of any of the given groups. Sessions without
            // a grid key are skipped.
            return Sessions.Where(s => s.GridKey != null
                                       && groups.Any(g => s.GridKey.Split('_').Any(x => x == g.RaceClass.Code)))
                .ToList();
        }

        /// <summary>
        /// The first part of the grid key is treated as a prefix and the rest as class codes; a key
        /// with no underscore therefore gives an empty result.
        /// </summary>
        public virtual IEnumerable<Session> FindSessionsForClassGroup(string gridKey, string keyPrefix)
        {
            var split = gridKey.Split('_');
            var classCodes = split.Skip(1).ToList();
            if (classCodes.Any())
            {
                // Sessions are kept when their grid key starts with the prefix (ignoring case) and
                // shares at least one class code. They are ordered by how many codes they share,
                // most first. Example: for "H_A_B", session "H_A_B_C" (2 matches) comes before
                // "H_A" (1).
                return Sessions.Where(s => !string.IsNullOrWhiteSpace(s.GridKey) && s.GridKey.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase))
                    .Select(s => new { s, matches = s.GridKey.Split('_').Skip(1).Where(cc => classCodes.Contains(cc)).ToList() })
                    .OrderByDescending(x => x.matches.Count)
                    .Where(x => x.matches.Count > 0)
                    .Select(x => x.s)
                    .ToList();
            }

            return Enumerable.Empty<Session>();
        }

        /// <summary>
        /// An exact grid key match wins; otherwise the session sharing the most class codes under
        /// the same prefix is used. The result is null if neither step finds one.
        /// </summary>
        public virtual Session FindSessionsForGridKey(string gridKey)
        {
            // With a null gridKey this returns the first session whose GridKey is also null, and
            // the fallback below is skipped.
            Session session = Sessions.FirstOrDefault(s => s.GridKey == gridKey);

            if (session == null && !string.IsNullOrWhiteSpace(gridKey))
            {
                string keyPrefix = gridKey.Split('_').First();
                session = FindSessionsForClassGroup(gridKey, keyPrefix).FirstOrDefault();
            }

            return session;
        }

        public virtual void AddSession(Session session)
        {
            // Sets the back reference and, when the session has no track, inherits the event's
            // track. The session's Number is left as it is; only RemoveSession renumbers.
            session.Event = this;

            if (session.Track == null)
            {
                session.Track = Track;
            }

            _sessions.Add(session);
        }

        public virtual void RemoveSession(Session session)
        {
            // The back reference is cleared before the list removal, so the session no longer
            // points at this event whether or not it was in the list.
            session.Event = null;
            _sessions.Remove(session);

            // Sessions that used the removed session as their repechage are relinked to its
            // repechage, taking over its automatic qualifier count.
            foreach (Session subsequentSession in _sessions.Where(s => s.Repechage == session))
            {
                // merge qualification points
                subsequentSession.Repechage = session.Repechage;
                // Nullable addition: if either count is null, the result is null.
                subsequentSession.AutomaticQualifiers = (short?) (subsequentSession.AutomaticQualifiers + session.AutomaticQualifiers);

                if (subsequentSession.Repechage == null)
                {
                    // When the chain now ends here, there is no earlier session to qualify from,
                    // so the number to qualify is cleared to zero.
                    subsequentSession.NumberToQualify = 0;
                }
            }

            // Renumbers every remaining session 1..n in list order. Example: sessions numbered 1,
            // 2, 3 with 2 removed become 1 and 2.
            int sessionNumber = 1;
            foreach (Session s in _sessions)
            {
                s.Number = sessionNumber++;
            }
        }

        public virtual Break AddBreak(string name, DateTime startTime, DateTime endTime)
        {
            // The break is linked to this event and stored; the caller gets the instance back to
            // refine or save it.
            Break b = new Break
            {
                Event = this,
                Name = name,
                StartTime = startTime,
                EndTime = endTime
            };

            _breaks.Add(b);
            return b;
        }

        public virtual void RemoveBreak(Break @break)
        {
            _breaks.Remove(@break);
        }

        public virtual void AddEventCompetitor(EventCompetitor ec)
        {
            // Silently ignores an entry whose Id, or whose competitor's Id, is already present.
            // Two unsaved entries both with Id 0 count as the same entry here.
            if (_eventCompetitors.Any(x => x.Id == ec.Id || x.Competitor.Id == ec.Competitor.Id))
            {
                return;
            }

            // Registers the entry's group if the event doesn't hold it yet, so Groups always
            // covers every entry's group.
            if (!_groups.Any(g => g.Equals(ec.Group)))
            {
                AddGroup(ec.Group);
            }

            _eventCompetitors.Add(ec);
        }

        public virtual EventCompetitor AddCompetitor(Competitor competitor, CompetitorGroup group = null)
        {
            // Only saved competitors (Id above zero) are checked for duplicates, and a duplicate
            // throws rather than being ignored as in AddEventCompetitor.
            if (competitor.Id > 0 && _eventCompetitors.Any(x => x.Competitor.Id == competitor.Id))
            {
                throw new Exception($"Attempt to add duplicate competitor {competitor.Id} {competitor.RaceClass.Code} {competitor.Number} {competitor.Name}");                
            }

            if (group == null)
            {
                // With no group given, one is chosen from the event groups for the competitor's
                // class: the only such group; else the default one; else the first; else a new
                // default group for the class.
                var sc = Groups.Where(g => g.RaceClass == competitor.RaceClass).ToList();
                if (sc.Count == 1)
                {
                    group = sc[0];
                }
                else
                {
                    group = sc.FirstOrDefault(g => g.IsDefault);

                    if (group == null)
                    {
                        group = sc.Count > 0 ? sc[0] : CompetitorGroup.DefaultFor(competitor.RaceClass, UseTransponderMap);
                        // Runs both when the first existing group is chosen and when a new group
                        // is made. Transponder mapping is enabled only if the event uses it and
                        // the class is not marked owner-driver; a null owner-driver flag counts as
                        // false.
                        group.UseTxMap = UseTransponderMap && !(competitor.RaceClass.IsOwnerDriver.GetValueOrDefault());
                    } 
                }
            }

            if (!_groups.Any(g => g.Equals(group)))
            {
                AddGroup(group);
            }

            // A new entry starts as racing, copies the competitor's novice flag and gets empty
            // driver and transponder lists. It is eligible for bonus points only when the
            // competitor's championship defines at least one bonus point rule.
            var ec = new EventCompetitor
                         {IsRacing = true, Competitor = competitor, Group = group, IsNovice = competitor.IsNovice, Drivers = new List<string>(), AdditionalTransponders = new List<AdditionalTransponder>(), EligableForBonusPoints = competitor?.Championship?.BonusPoints?.Any() ?? false };
            _eventCompetitors.Add(ec);
            return ec;
        }

        /// <summary>
        /// Removes the competitor's entry and every race competitor linked to it in any session,
        /// including any confirmed result row. It returns the removed entry, or null when the
        /// competitor had none.
        /// </summary>
        public virtual EventCompetitor RemoveCompetitor(Competitor competitor)
        {
            EventCompetitor eventCompetitor =
                _eventCompetitors.FirstOrDefault(ec => ec.Competitor == competitor);

            if (eventCompetitor != null)
            {
                // remove race competitor from sessions
                foreach (Session s in Sessions)
                {
                    // ToList takes a snapshot because the session's race competitor collection is
                    // changed inside the loop.
                    foreach (RaceCompetitor rc in s.RaceCompetitors.Where(rc => rc.EventCompetitorId == eventCompetitor.Id)
                        .ToList())
                    {
                        ConfirmedResult arch = s.ConfirmedResults?.FirstOrDefault(r => r?.RaceCompetitor != null && r.RaceCompetitor == rc);
                        if (arch != null)
                        {
                            s.ConfirmedResults.Remove(arch);
                        }

                        // Both the session's own removal method and a direct collection removal
                        // run, in that order, after the confirmed result is dropped.
                        s.RemoveCompetitor(rc);
                        s.RaceCompetitors.Remove(rc);
                    }
                }

                _eventCompetitors.Remove(eventCompetitor);
            }

            return eventCompetitor;
        }

        /// <summary>
        /// Swaps the session with the one before it and swaps their numbers by adjusting each by
        /// one. This assumes neighbouring sessions have consecutive numbers. The search starts at
        /// position 1, so the first session can't move up, and an unknown or null id does nothing.
        /// </summary>
        public virtual void MoveUp(int? sessionId)
        {
            if (!sessionId.HasValue) return;

            for (int pos = 1; pos < _sessions.Count; pos++)
            {
                if (_sessions[pos].Id == sessionId.Value)
                {
                    Session o = _sessions[pos];
                    _sessions[pos] = _sessions[pos - 1];
                    _sessions[pos - 1] = o;

                    // swap number
                    _sessions[pos - 1].Number--;
                    _sessions[pos].Number++;
                    break;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveUp: the search stops before the last position, so the last session can't
        /// move down.
        /// </summary>
        public virtual void MoveDown(int? sessionId)
        {
            if (!sessionId.HasValue) return;

            for (int pos = 0; pos < _sessions.Count - 1; pos++)
            {
                if (_sessions[pos].Id == sessionId.Value)
                {
                    Session o = _sessions[pos];
                    _sessions[pos] = _sessions[pos + 1];
                    _sessions[pos + 1] = o;

                    // swap number
                    _sessions[pos + 1].Number++;
                    _sessions[pos].Number--;
                    break;
                }
            }
        }

        /// <summary>
        /// Finds not-yet-started sessions with a grid type that list this session as a qualifier. A
        /// session is kept only once all its qualifying sessions have confirmed results. The
        /// session's last issue time decides whether each returned group needs its grid
        /// regenerated.
        /// </summary>
        public virtual IEnumerable<SessionGroup> FindDependantSessions(Session session)
        {
            var dependantSessions = _sessions.Where(s =>
                {
                    if (s.GridType != null && s.Status == RaceStatus.NotStarted)
                    {
                        if (s.QualifyingSessions.Any(ses => ses.Id == session.Id))
                        {
                            return s.QualifyingSessions.All(qs => qs.Status == RaceStatus.ResultConfirmed);
                        }
                    }

                    return false;
                }
            ).ToList();

            return GetDependantSessions(dependantSessions, session.LastIssued);
        }

        public virtual IEnumerable<SessionGroup> FindDependantSessions(Merge merge)
        {
            // Unlike the session overload, this does not wait for qualifying sessions to be
            // confirmed; it only needs the session to draw from this merge.
            var dependantSessions = _sessions.Where(
                s => s.GridType != null 
                    && s.Status == RaceStatus.NotStarted
                    && s.QualifyingMerges.Any(m => m.Id == merge.Id)).ToList();

            return GetDependantSessions(dependantSessions, merge.ResultConfirmationTime);
        }

        private IEnumerable<SessionGroup> GetDependantSessions(IEnumerable<Session> possibleDependantSessions, DateTime? lastChangeDateTime)
        {
            // Drops sessions whose repechage draws from exactly the same qualifying sessions
            // (compared as sets ordered by Id). Such sessions are reached through the chain walk
            // below instead.
            var all = possibleDependantSessions.Where(s => s.Repechage == null || !s.Repechage.QualifyingSessions.OrderBy(qs => qs.Id).SequenceEqual(s.QualifyingSessions.OrderBy(qs => qs.Id))).ToList();

            List<SessionGroup> groups = new List<SessionGroup>();

            while (all.Count > 0)
            {
                // Each pass starts a chain at the first remaining session and removes every chain
                // member from the pool, so no session lands in two groups.
                var session = all[0];
                all.RemoveAt(0);

                List<Session> sequence = new List<Session>();

                var next = session;
                do
                {
                    sequence.Add(next);
                    all.Remove(next);

                    var prev = next;
                    // Follows the session that uses the previous one as its repechage, ignoring
                    // sessions whose grid type has Id 4.
                    next = Sessions.FirstOrDefault(x => x.Repechage == prev && (x.GridType == null || x.GridType.Id != 4));
                } while (next != null && next.QualifyingSessions.All(ps => ps.Status == RaceStatus.ResultConfirmed) && next.GridType != null && next.GridType.Equals(session.GridType) && next.QualifyingSessions.Count == session.QualifyingSessions.Count && next.QualifyingSessions.All(qs => session.QualifyingSessions.Contains(qs)));

                // The group is flagged for regeneration when some session's grid was never
                // generated or was generated before the last change. With no change time, the flag
                // is false.
                groups.Add(new SessionGroup(sequence, sequence.Any(ses => lastChangeDateTime.HasValue
                    ? ses.GridLastGenerated == null || ses.GridLastGenerated.Value < lastChangeDateTime.Value
                    : false)));
            }

            return groups;
        }

        /// <summary>
        /// Gives hire transponders in competitor-number order to racing entries of the championship
        /// that have no personal transponder (value below 1). Numbering starts at
        /// firstTransponderNumber and skips numbers listed as missing. Example: first 10, missing
        /// {11} gives 10, 12, 13.
        /// </summary>
        public virtual void AssignSequentialTransponders(Championship championship, int firstTransponderNumber, IList<int> missingTransponders)
        {
            var confirmedEventCompetitors = EventCompetitors.Where(ec => ec.IsRacing &&
             championship.Competitors.Any(c => c.Id == ec.Competitor.Id)).ToList();
            confirmedEventCompetitors.Sort(new EventCompetitorNumberComparer());
            
            int nextTransponder = firstTransponderNumber;
            foreach (EventCompetitor competitor in confirmedEventCompetitors.Where(competitor => competitor.Competitor.PersonalTransponder < 1))
            {
                while (missingTransponders.Contains(nextTransponder))
                {
                    nextTransponder++;
                }
                
                competitor.HireTransponder = nextTransponder;
                ++nextTransponder;
            }
        }

        public virtual void AssignTranspondersMatchingCompetitorNumber(Championship championship, int firstTransponderNumber, IList<int> missingTransponders)
        {
            var availableTransponders = new List<int>();
            // The pool of free transponders runs from firstTransponderNumber up to 199, minus the
            // missing ones; a start of 200 or more leaves it empty.
            for (var transponder = firstTransponderNumber; transponder < 200; transponder++)
            {
                if (!missingTransponders.Contains(transponder))
                {
                    availableTransponders.Add(transponder);
                }
            }

            var unassignedCompetitors = new List<EventCompetitor>();
            var confirmedEventCompetitors =
                EventCompetitors.Where(ec => ec.IsRacing && championship.Competitors.Any(c => c.Id == ec.Competitor.Id)).ToList();
            confirmedEventCompetitors.Sort(new EventCompetitorNumberComparer());

            foreach (EventCompetitor competitor in confirmedEventCompetitors.Where(competitor => competitor.Competitor.PersonalTransponder < 1))
            {
                int competitorNumber;

                // An entry whose number parses as an integer that is still in the pool gets that
                // same transponder. Example: number "7" gets 7, unless 7 is missing or was already
                // taken.
                if (int.TryParse(competitor.Competitor.Number, out competitorNumber) && availableTransponders.Contains(competitorNumber))
                {
                    competitor.HireTransponder = competitorNumber;
                    availableTransponders.Remove(competitorNumber);
                }
                else
                {
                    unassignedCompetitors.Add(competitor);
                }
            }

            // Leftover entries, in number order, take the lowest free transponders until the pool
            // runs out. Any still left keep whatever HireTransponder they had.
            foreach (EventCompetitor unassignedCompetitor in unassignedCompetitors.TakeWhile(unassignedCompetitor => availableTransponders.Count != 0))
            {
                unassignedCompetitor.HireTransponder = availableTransponders[0];
                availableTransponders.RemoveAt(0);
            }
        }

        public static ObriNo.Core.Model.TimeStamp.Precision GetMaxPrecision(IEnumerable<Session> sessions)
        {
            // Takes the lowest enum value among the sessions' precisions. With no sessions,
            // FirstOrDefault yields the enum's zero value, which is kept only if that value is
            // defined.
            var precision = sessions.Select(s => s.MaxPrecision).OrderBy(x => x).FirstOrDefault();
            if (!Enum.IsDefined(typeof(ObriNo.Core.Model.TimeStamp.Precision), precision))
            {
                return ObriNo.Core.Model.TimeStamp.Precision.Thousandths;
            }

            return precision;
        }

        /// <summary>
        /// Builds per-competitor heat results from started sessions (by race start time) and then
        /// completed merges (by last session start). It assigns running session numbers across
        /// both. Results are optionally split by class and/or sub-class and each list is sorted
        /// with the comparer. It returns the lists, a message and a constant 0.0.
        /// </summary>
        public virtual Tuple<IDictionary<string, IEnumerable<CompetitorHeatResult>>, string, double> CalculateHeatResults(IReadOnlyCollection<Session> sessions, IReadOnlyCollection<Merge> merges, PointSchemeType pointSchemeType, bool splitByClass, bool splitBySubClass, ICompetitorHeatResultComparer comparer, int numberToSkip, Func<CompetitorHeatResult.Result, string> resultFormatter)
        {
            var results = new Dictionary<int, CompetitorHeatResult>();
            var maxPrecision = GetMaxPrecision(sessions);
            bool includesExcludedCompetitor = false;
            int sessionNumber = 1;
            
            foreach (Session s in sessions.Where(s => s.Status != RaceStatus.NotStarted).OrderBy(s => s.RaceStartTime))
            {
                if (s.ConfirmedResults.Any(r => r != null))
                {
                    // Flags that numberToSkip exceeds every finishing position in at least one
                    // session; this feeds the message returned at the end.
                    if (s.ConfirmedResults.Where(r => r != null).Max(r => r.Position) < numberToSkip)
                    {
                        includesExcludedCompetitor = true;
                    }
                }

                TimeStamp fastestLap = s.BestLaptime;
                // Keeps results of racing entries, plus unmatched transponder results when the
                // promoter allows them. Results are numbered 1.. after that filter, and the first
                // numberToSkip are dropped. Example: numberToSkip 2 starts from the third kept
                // result.
                IEnumerable<ConfirmedResult> confirmedResults = s.ConfirmedResults
                     .Where(r => r != null && ((r.RaceCompetitor != null && r.RaceCompetitor.EventCompetitor.IsRacing) || (r.RaceCompetitor == null && Promoter.IncludeUnmatchedTxOnGrid.IsTrue())))
                     .Select((r, ix) => new { r, adjustedPosition = ix + 1 })
                     .Where(r => r.adjustedPosition > numberToSkip)
                     .Select(r => r.r);

                foreach (ConfirmedResult cr in confirmedResults)
                {
                    CompetitorHeatResult competitorHeatResult;
                    if (!results.TryGetValue(cr.EventCompetitorId, out competitorHeatResult))
                    {
                        competitorHeatResult = cr.RaceCompetitor != null
                             ? new CompetitorHeatResult(cr.RaceCompetitor.EventCompetitor, pointSchemeType)
                             : new CompetitorHeatResult(cr.Transponder, pointSchemeType);

                        // The qualifying time is the fastest positive best lap the competitor set
                        // in any started session with type code "Q" they took part in; it is null
                        // when there is none.
                        var q = Sessions.Where(
                             session => session.Status != RaceStatus.NotStarted
                                         && session.SessionType.Code == "Q"
                                         && session.ActiveRaceCompetitors.Any(c => c.EventCompetitor?.Id == cr.EventCompetitorId))
                             .SelectMany(session => session.ConfirmedResults.Where(r => r != null && r.EventCompetitorId == cr.EventCompetitorId && r.BestLapTime > TimeStamp.Zero))
                             .OrderBy(r => r.BestLapTime)
                             .Select(r => (TimeStamp?)r.BestLapTime).FirstOrDefault();

                        competitorHeatResult.QualifyingTime = q;
                    }

                    // The session's fastest lap is passed along with the result, and sessionNumber
                    // ties this result to its column.
                    competitorHeatResult.AddResult(sessionNumber, fastestLap, cr, resultFormatter);

                    // Results are keyed by entry id, so later sessions add to the same
                    // competitor's record.
                    results[cr.EventCompetitorId] = competitorHeatResult;
                }

                sessionNumber++;
            }

            foreach(var m in merges.Where(m => m.Status == MergeStatus.Complete).OrderBy(s => s.LastSessionStartTime))
            {
                if (m.Results.Any(r => r != null))
                {
                    if (m.Results.Where(r => r != null).Max(r => r.Position) < numberToSkip)
                    {
                        includesExcludedCompetitor = true;
                    }
                }

                // For merges the skip uses the stored Position rather than a renumbered index, and
                // unmatched transponder results are not included.
                IEnumerable<MergeResult> confirmedResults = m.Results
                                                            .Where(r => r != null && r.Position > numberToSkip && r.EventCompetitor != null && r.EventCompetitor.IsRacing);

                foreach (MergeResult cr in confirmedResults)
                {
                    CompetitorHeatResult competitorHeatResult;
                    if (!results.TryGetValue(cr.EventCompetitorId, out competitorHeatResult))
                    {
                        competitorHeatResult = new CompetitorHeatResult(cr.EventCompetitor, pointSchemeType);

                        var q = Sessions.Where(
                             session => session.Status != RaceStatus.NotStarted
                                         && session.SessionType.Code == "Q"
                                         && session.ActiveRaceCompetitors.Any(c => c.EventCompetitor?.Id == cr.EventCompetitorId))
                             .SelectMany(session => session.ConfirmedResults.Where(r => r != null && r.EventCompetitorId == cr.EventCompetitorId && r.BestLapTime > TimeStamp.Zero))
                             .OrderBy(r => r.BestLapTime)
                             .Select(r => (TimeStamp?)r.BestLapTime)
                             .FirstOrDefault();

                        competitorHeatResult.QualifyingTime = q;
                    }

                    //NOTE: No FastestLap data for now
                    competitorHeatResult.AddResult(sessionNumber, TimeStamp.Zero, cr, resultFormatter);

                    results[cr.EventCompetitorId] = competitorHeatResult;
                }

                sessionNumber++;
            }

            var resultList = new List<CompetitorHeatResult>(results.Values);
            var resultsByClass = new Dictionary<string, IEnumerable<CompetitorHeatResult>>();

            // Example with both splits: a class code "KZ" and sub-class "Senior" give the key
            // "KZ_Senior".
            if (splitByClass | splitBySubClass)
            {
                var acc = resultList.GroupBy(cr =>
                {
                    if (splitByClass & splitBySubClass)
                        return cr.ClassCode + "_" + cr.SubClass;
                    if (splitByClass)
                        return cr.ClassCode;
                    return cr.SubClass;
                }).Select(g => new
                {
                    g.Key,
                    BestPosition = g.Min(x => x.Results.Min(r => r.Position)),
                    Result = g.ToList()
                });

                int position = 1;
                // Groups are ranked by the best single position any member achieved, and each key
                // is prefixed with that rank. Example: "1_KZ_Senior" for the top group.
                foreach (var group in acc.OrderBy(x => x.BestPosition))
                {
                    var classResult = group.Result.ToList();

                    SortCompetitorHeatResults(comparer, classResult, maxPrecision);

                    resultsByClass[$"{position++}_{group.Key}"] = classResult;
                }
            }
            else
            {
                SortCompetitorHeatResults(comparer, resultList, maxPrecision);

                // Without a split, all results go under the empty-string key.
                resultsByClass[string.Empty] = resultList;
            }

            // && binds tighter than ||: the message appears only when some session or merge was
            // flagged and there are no groups, or every group is empty.
            return Tuple.Create((IDictionary<string, IEnumerable<CompetitorHeatResult>>)resultsByClass, !includesExcludedCompetitor || resultsByClass.Count != 0 && !resultsByClass.All(x => !x.Value.Any()) ? "" : "Number to skip is higher than number of competitors", 0.0);
        }

        private static void SortCompetitorHeatResults(ICompetitorHeatResultComparer comparer, List<CompetitorHeatResult> results, ObriNo.Core.Model.TimeStamp.Precision maxPrecision)
        {
            // BestPoints must be set on every result before sorting, because the comparer's
            // ordering and the tie check below both use it.
            results.ForEach(hr => hr.BestPoints = comparer.GetBestScore(hr));
            results.Sort(comparer);
            foreach (CompetitorHeatResult hr in results)
            {
                // A tie means another result has the same BestPoints; each result scans the whole
                // list, so the cost grows with the square of the count.
                bool tie = results.Any(cr => cr.BestPoints == hr.BestPoints && cr != hr);
                hr.TiebreakText = comparer.Tiebreak.FormatQualificationText(tie, hr, maxPrecision);
            }
        }

        /// <summary>
        /// Totals points per team (entries grouped by TeamName) in one competitor group. It uses
        /// sessions from the given set that hold points of the chosen scheme and include the group,
        /// indexed in event session order.
        /// </summary>
        public virtual IEnumerable<CompetitorPoints> CalculateTeamPoints(CompetitorGroup group, IEnumerable<Session> sessions, PointSchemeType pointSchemeType)
        {
            var competitorPoints = new List<CompetitorPoints>();

            var sortedSessions = _sessions.Where(s =>
             {
                 if (sessions.Any(x => x == s))
                 {
                     if ((pointSchemeType == PointSchemeType.Heat && s.HeatPoints.Any())
                          || (pointSchemeType == PointSchemeType.Champ && s.ChampPoints.Any()))
                     {
                         // Group membership is checked with Equals, matching the entry filter
                         // below.
                         return s.Groups.Any(x => Equals(x, @group));
                     }
                 }
                 return false;
             }).ToList();

            foreach (var teams in EventCompetitors.Where(c => Equals(c.Group, @group)).GroupBy(x => x.TeamName))
            {
                var sessionPoints = new CompetitorPoints
                {
                    CompetitorName = teams.Key,
                    CompetitorGroup = group
                };

                foreach (var ec in teams)
                {
                    for (var index = 0; index < sortedSessions.Count; index++)
                    {
                        var session = sortedSessions[index];

                        // Only confirmed sessions add to a team's totals.
                        if (session.Status == RaceStatus.ResultConfirmed)
                        {
                            var teamResult = session.ConfirmedResults.FirstOrDefault(x => x?.RaceCompetitor?.EventCompetitor == ec);
                            if (teamResult != null)
                            {
                                while (sessionPoints.Points.Count <= index) sessionPoints.Points.Add(0);
                                // Adds this member's points to the team's total for that session,
                                // using heat or championship points by scheme; the short cast
                                // keeps the list's element type.
                                sessionPoints.Points[index] = (short?)(sessionPoints.Points[index].GetValueOrDefault() + (pointSchemeType == PointSchemeType.Heat ? teamResult.HeatPoints : teamResult.ChampPoints));

                                while (sessionPoints.Positions.Count <= index) sessionPoints.Positions.Add(null);
                                // The team position for a session is its best (lowest) member
                                // position.
                                sessionPoints.Positions[index] = sessionPoints.Positions[index].HasValue
                                     ? Math.Min(sessionPoints.Positions[index].Value, teamResult.Position)
                                     : teamResult.Position;

                                sessionPoints.BestLaptime = GetBetterLaptime(sessionPoints.BestLaptime, teamResult.BestLapTime);
                            }
                        }
                    }
                }

                competitorPoints.Add(sessionPoints);
            }

            foreach (var points in competitorPoints)
            {
                // The tiebreak text is the team total followed by " pts".
                points.TiebreakText = $"{points.Total} pts";
            }

            return competitorPoints;
        }

        private TimeStamp GetBetterLaptime(TimeStamp currentBest, TimeStamp toCompare)
        {
            // Lap times at or below this tick count are ignored. A current best below it counts as
            // unset, so the first valid lap replaces it; after that the faster of the two is kept.
            var maxAllowedTime = new TimeStamp(5000L);
            if (toCompare <= maxAllowedTime)
            {
                return currentBest;
            }
            return currentBest < maxAllowedTime ? toCompare : TimeStamp.Min(currentBest, toCompare);
        }

        /// <summary>
        /// Marks the entry excluded, with the reason, type and local time. It returns the started
        /// sessions the entry is active in, so the caller can act on them. The returned sequence is
        /// lazy and is evaluated when enumerated.
        /// </summary>
        public virtual IEnumerable<Session> ExcludeFromMeeting(EventCompetitor eventCompetitor, string reason, PenaltyTypeBase exclusionType)
        {
            eventCompetitor.ExcludedFromMeeting = true;
            eventCompetitor.ExclusionType = exclusionType;
            eventCompetitor.ExclusionMessage = reason;
            eventCompetitor.WhenExcluded = DateTime.Now;

            return Sessions.Where(s => s.Status != RaceStatus.NotStarted && s.ActiveRaceCompetitors.Any(x => x.EventCompetitorId == eventCompetitor.Id));
        }

        /// <summary>
        /// Clears every exclusion field set by ExcludeFromMeeting and returns the same lazily
        /// evaluated set of started sessions.
        /// </summary>
        public virtual IEnumerable<Session> RemoveExclusionFromMeeting(EventCompetitor eventCompetitor)
        {
            eventCompetitor.ExcludedFromMeeting = false;
            eventCompetitor.ExclusionMessage = null;
            eventCompetitor.ExclusionType = null;
            eventCompetitor.WhenExcluded = null;

            return Sessions.Where(s => s.Status != RaceStatus.NotStarted && s.ActiveRaceCompetitors.Any(x => x.EventCompetitorId == eventCompetitor.Id));
        }

        public virtual IEnumerable<Session> GetMainFinals()
        {
            return _sessions.Where(s => s.SessionType.Id == SessionTypeEnum.Final);
        }

        public virtual string GetResultsUrl()
        {
            // No address is built unless results have been published or uploaded before, and both
            // the promoter's result API address and the event code are set.
            if ((!PublishResultsToWeb && LastWebUpload == null) || string.IsNullOrWhiteSpace(Promoter.ResultApiUri) || string.IsNullOrWhiteSpace(ResultsEventCode))
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(Promoter.PublicResultUrlRoot))
            {
                // A public root takes priority; a slash is added only when the root lacks one,
                // then the championship code and event code follow.
                var trailing = Promoter.PublicResultUrlRoot.EndsWith("/") ? "" : "/";
                return Promoter.PublicResultUrlRoot + trailing + ResultsChampCode + "/" + ResultsEventCode;
            }

            // A relative or malformed API address gives an empty string.
            if (!Uri.TryCreate(Promoter.ResultApiUri, UriKind.Absolute, out var root))
            {
                return string.Empty;
            }

            var trail = root.AbsolutePath.EndsWith("/") ? "" : "/";
            // If the API root has no path, the codes are resolved directly against the root.
            var path = (root.AbsolutePath == "/" ? "" : root.AbsolutePath + trail) + ResultsChampCode + "/" + ResultsEventCode;
            if (!Uri.TryCreate(root, path, out var uri))
            {
                return string.Empty;
            }

            return uri.ToString();
        }

        public virtual void SetEventOfficials(IEnumerable<DefaultOfficial> officials)
        {
            // Replaces all officials; a null input leaves none, and entries missing either an
            // official or a role are skipped.
            _officials.Clear();
            if (officials != null)
            {
                foreach (DefaultOfficial d in officials.Where(o => o.Official != null & o.Role != null))
                {
                    _officials.Add(new EventOfficial { Official = d.Official, Role = d.Role });
                }
            }
        }

        public virtual void AddGridSetting(IReadOnlyCollection<CompetitorGroup> groups, int heatsPerDriver, int maxOnGrid, bool keepGroupsTogether)
        {
            // Appends through a lazy Concat, so each call wraps the previous sequence rather than
            // copying it. The groups are copied into a new list, and the name joins group names
            // with "/".
            GridSettings = (GridSettings ?? new GridSettings[] {}).Concat(new[]
            {
                new GridSettings
                {
                    Name = string.Join("/", groups.Select(g => g.Name)),
                    Groups = groups.ToList(),
                    GroupType = HeatGroupType.Mixed,
                    HeatsPerDriver = heatsPerDriver,
                    MaxOnGrid = maxOnGrid,
                    KeepGroupsTogether = keepGroupsTogether
                }
            });
        }

        public virtual Session FindNextSession(Session currentSession)
        {
            // Picks the earliest not-started session by scheduled time, then by number, that is
            // scheduled strictly after the current one. With no current session, the first
            // not-started session is returned.
            return Sessions.OrderBy(s => s.ScheduledStartTime).ThenBy(s => s.Number)
                .FirstOrDefault(s => (currentSession == null || (s.Id != currentSession.Id && s.ScheduledStartTime > currentSession.ScheduledStartTime)) && s.Status == RaceStatus.NotStarted);
        }

        public virtual CompetitorGroup GetGroupForClass(RaceClass raceClass)
        {
            // OrderByDescending on the flag puts a default group first; otherwise any group of the
            // class is returned, or null.
            return Groups.Where(g => g.RaceClass == raceClass).OrderByDescending(g => g.IsDefault).FirstOrDefault();
        }

        /// <summary>
        /// Adds the entry to the given session and, for a new competitor, to open sessions that
        /// expect all their group members or sync grids with that session. It returns every session
        /// and race competitor it added.
        /// </summary>
        public virtual List<Tuple<Session, RaceCompetitor>> EnsureInSessions(EventCompetitor ec, int? sessionId, bool isNewCompetitor, Kart kart, int? timingSessionId, Func<string, Kart, Transponder> txpSelector)
        {
            List<Tuple<Session, RaceCompetitor>> added = new List<Tuple<Session, RaceCompetitor>>();

            // ToList fixes the session set before the loop, because changing ExpectAllInGroups
            // inside it would otherwise change which sessions match. When the event has only one
            // group, the session's groups are not checked.
            foreach (var session in Sessions.Where(s => (s.Id == sessionId || ((s.Status == RaceStatus.NotStarted || s.Status == RaceStatus.InProgress) && isNewCompetitor && (s.ExpectAllInGroups || s.SyncGridsWithSession != null && s.SyncGridsWithSession.Id == sessionId) && (Groups.Count() == 1 || s.Groups.Contains(ec.Group))))).ToList())
            {
                if (session.ActiveRaceCompetitors.Any(x => x.EventCompetitorId == ec.Id))
                {
                    // Being present already is an error only for the explicitly requested session;
                    // other sessions are just skipped.
                    if (session.Id == sessionId) throw new Exception("Competitor is already in session");
                    continue;
                }

                if (sessionId.HasValue && session.Id == sessionId && session.Groups.Any() && !session.Groups.Contains(ec.Group))
                {
                    //Generated grids using session sync are no longer sticking to all the session groups
                    session.ExpectAllInGroups = false;
                }

                // The new competitor's grid position is the current active count, placing it at
                // the end of the grid.
                RaceCompetitor rc = session.AddCompetitor(ec, (short)session.ActiveRaceCompetitors.Count, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>());
                // A kart is assigned per session only when karts go by competitor and are not
                // retained across sessions.
                if (kart != null && KartAssignmentType == KartAssignmentType.ByCompetitor && !RetainKartAcrossSessions)
                {
                    rc.AssignKarts(kart, false, false);
                }

                if (RetainKartAcrossSessions)
                {
                    if (UseTransponderMap || ec.Karts.Any())
                    {
                        // The timing session is skipped; for the others, the transponder is chosen
                        // from the kart number, or the competitor number if there is no kart
                        // number.
                        if (session.Id != timingSessionId)
                        {
                            var num = rc.KartNumber;
                            if (string.IsNullOrWhiteSpace(num)) num = rc.CompetitorNumber;
                            Transponder txp = txpSelector(num, kart);
                            if (txp != null)
                            {
                                session.UpdateMapping(rc, txp);
                            }
                        }
                    }
                }

                if (session.Status == RaceStatus.ResultConfirmed)
                {
                    // An already confirmed result is recalculated to include the added competitor.
                    session.RecalculateResult(false);
                }

                if (session.Status == RaceStatus.NotStarted)
                {
                    // Marks the grid as just generated so it is not counted as stale after the
                    // change.
                    session.GridLastGenerated = DateTime.Now;
                }

                added.Add(Tuple.Create(session, rc));
            }

            return added;
        }
    }
}
