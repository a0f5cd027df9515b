/*
 * Turns an event template's session definitions into NHibernate-persisted sessions and merges for
 * one event. Build first walks the template sessions in order. It drops the ones filtered out and
 * configures a SessionBuilder for each of the rest. It indexes every built session by name and by
 * group so that later passes can resolve references by name: repechage links, grid and kart
 * syncing, heat groups, and merge qualifiers. The sessions are then ordered by day, round and
 * sequence, then numbered, timed and saved. Optional grid-generation rules then place competitors
 * into them, and finally merges are built, saved and wired to their qualifying sessions and
 * merges. WithDurations must be called before Build for its overrides to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using NHibernate;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;

namespace ObriNoService.Builders
{
    /// <summary>
    /// The only state kept between calls is the duration-override dictionary, so one builder can
    /// run Build repeatedly with the same overrides; every other collection is local to each Build
    /// call.
    /// </summary>
    public class TemplatedSessionBuilder
    {
        /// <summary>
        /// Replaces the stored overrides rather than merging into them, and a null argument keeps
        /// the previous dictionary. Once a non-empty dictionary is stored, Build only creates
        /// template sessions whose name has a non-blank entry in it. Returns this for chaining.
        /// </summary>
        public TemplatedSessionBuilder WithDurations(Dictionary<string, TemplateSessionDurationInfo> defaultDurations)
        {
            if (defaultDurations != null)
            {
                _durations = defaultDurations;
            }

            return this;
        }

        /// <summary>
        /// Every entity lookup and save goes through nhSession, so a live session must be passed
        /// whenever the template has sessions or merges. Returns the sessions in creation order,
        /// not schedule order, and the merges in template order.
        /// </summary>
        public Tuple<IEnumerable<TemplatedSession>, IEnumerable<Merge>> Build(EventTemplateArgs ta, Promoter promoter, Event evt, IReadOnlyCollection<CompetitorGroup> groups, IReadOnlyCollection<EventCompetitor> competitors, string namePrefix, short? champRound = null, ISession nhSession = null, int groupNumber = 0, Track trackOverride = null, Func<int, IReadOnlyCollection<(short str, EventCompetitor evtCom, string[] groups)>> findGridCompetitors = null)
        {
            var sessions = new List<TemplatedSession>();
            var merges = new List<Merge>();
            // Maps a grid group name that could not be resolved when its session was built to the
            // sessions that asked for it; these are matched only against merge names once the
            // merges exist.
            var deferredSessionGroups = new Dictionary<string, List<Session>>();
            // Later template entries with a duplicate name overwrite earlier ones here, so name
            // lookups find the last built session of that name.
            var sessionsByName = new Dictionary<string, Session>();
            // Repechage links are collected and resolved after the loop, so that a session may
            // name a repechage that appears later in the template.
            var linkedMerges = new List<Tuple<Session, SessionTemplateInfo>>();
            // Each session is listed under both its template Group and its template Name. Grid
            // heats, grid-generation rules and merge qualifiers all resolve names through this
            // map.
            var templateGroups = new Dictionary<string, List<Session>>();
            // Running counter per derived grid key, shared across every MapSessionKey call in one
            // Build.
            var sessionTypeKeyMap = new Dictionary<string, int>();
            // Merges by name, filled in template order, so a merge can only use merges listed
            // before it as qualifiers.
            var createdMerges = new Dictionary<string, Merge>();
            var roundNum = 0;
            var roundSeq = 0;
            var prevST = 0;

            // A null session list makes the loop run zero times.
            foreach (var si in ta.Sessions ?? Enumerable.Empty<SessionTemplateInfo>())
            {
                // Skipped before any round counting, so this session consumes no round number.
                if (si.MinGroups != null && groups.Count < si.MinGroups.Value)
                {
                    continue;
                }

                // The template's own duration is the default. When any overrides are stored, a
                // session with no non-blank override entry is dropped here (the else-if branch),
                // and this also happens before round counting.
                var overrideDuration = si.Duration;

                // duration override
                if (_durations.TryGetValue(si.Name, out var durationOverride) && !string.IsNullOrWhiteSpace(durationOverride.Duration))
                {
                    overrideDuration = durationOverride.Duration;
                }
                else if (_durations.Count > 0)
                {
                    continue;
                }

                // A change of session type starts a new round at sequence 1. Repeats of type 1 or
                // 2 stay in the same round with the next sequence, while repeats of any other type
                // each get a new round. Example: types 1,1,2,3,3 give
                // (1,1),(1,2),(2,1),(3,1),(4,1).
                if (prevST != si.SessionTypeId)
                {
                    roundNum++;
                    roundSeq = 1;
                }
                else
                {
                    switch (si.SessionTypeId)
                    {
                        case 1:
                        case 2:
                            roundSeq++;
                            break;
                        default:
                            roundNum += 1;
                            roundSeq = 1;
                            break;
                    }
                }

                // Updated before the group and competitor checks below, so a session skipped by
                // those checks still advances the round numbering.
                prevST = si.SessionTypeId;

                var st = nhSession.Get<SessionTypeBase>(si.SessionTypeId);
                // The prefix is joined to the template name with a single space. Print-copy counts
                // are narrowed to short.
                var sb = new SessionBuilder()
                    .WithName(string.IsNullOrWhiteSpace(namePrefix) ? si.Name : $"{namePrefix} {si.Name}")
                    .WithType(st)
                    .NumberOfGridsToPrint((short)si.GridCopies)
                    .NumberOfResultsToPrint((short)si.ResultCopies)
                    .NumberOfCompetitorResultsToPrint((short)si.CompetitorResultCopies);

                // An unknown track id is ignored. trackOverride is applied further down and
                // therefore wins over this track.
                if (si.TrackId != null)
                {
                    var track = nhSession.Get<Track>(si.TrackId.Value);
                    if (track != null)
                    {
                        sb.WithTrack(track);
                    }
                }

                // Tiebreaks are nested: the second is only considered when the first id is
                // positive, and the third only when the second is. A first id that finds no entity
                // still lets the second and third be applied.
                if (si.ResultTiebreak1Id != null && si.ResultTiebreak1Id > 0)
                {
                    var tiebreak = nhSession.Get<GridTiebreakBase>(si.ResultTiebreak1Id.Value);
                    if (tiebreak != null)
                    {
                        sb.WithResultTiebreak1(tiebreak);
                    }

                    if (si.ResultTiebreak2Id != null && si.ResultTiebreak2Id > 0)
                    {
                        var tiebreak2 = nhSession.Get<GridTiebreakBase>(si.ResultTiebreak2Id.Value);
                        if (tiebreak2 != null)
                        {
                            sb.WithResultTiebreak2(tiebreak2);
                        }

                        if (si.ResultTiebreak3Id != null && si.ResultTiebreak3Id > 0)
                        {
                            var tiebreak3 = nhSession.Get<GridTiebreakBase>(si.ResultTiebreak3Id.Value);
                            if (tiebreak3 != null)
                            {
                                sb.WithResultTiebreak3(tiebreak3);
                            }
                        }
                    }
                }

                // CompetitorGroupIndex is 1-based into the order of groups. For example, 2 selects
                // the second group, and an index past the end yields an empty list. Without an
                // index, groups are matched by ShortCode, and every group is selected when the
                // code is blank.
                var sessionGroups = si.CompetitorGroupIndex != null
                    ? groups.Where((g, ix) => ix == si.CompetitorGroupIndex - 1).ToList()
                    : groups.Where(g => string.IsNullOrWhiteSpace(si.CompetitorGroupCode) || g.ShortCode == si.CompetitorGroupCode).ToList();
                // The session goes ahead when it sets no group criterion, in which case every
                // group was selected, or when at least one group matched. A criterion that matched
                // nothing skips the session, after round numbering has already advanced.
                if ((string.IsNullOrWhiteSpace(si.CompetitorGroupCode) && si.CompetitorGroupIndex == null) || sessionGroups.Count != 0)
                {
                    sb.WithGroups(sessionGroups);
                }
                else
                { 
                    continue;
                }
                    

                // Competitors are kept when their Group equals one of the selected groups.
                var sessionCompetitors = competitors.Where(c => sessionGroups.Any(g => g.Equals(c.Group))).ToList();

                // A null or non-positive threshold disables this check.
                if (si.MinCompetitorsThreshold != null && si.MinCompetitorsThreshold > 0 && sessionCompetitors.Count < si.MinCompetitorsThreshold)
                {
                    continue;
                }

                if (trackOverride != null)
                {
                    sb.WithTrack(trackOverride);
                }

                if (si.ChampSessionTypeId != null)
                {
                    sb.WithChampSessionTypeId((int)si.ChampSessionTypeId.Value);
                }

                if (si.HideUnknownTxpOnResult)
                {
                    sb.WithHideUnknownTxp();
                }

                var sessionGroupClassCodes = sessionGroups.Select(g => g.GenerateGridKey()).ToList();

                // An explicit template grid key is used as is. Otherwise MapSessionKey derives a
                // code and a running number from the session type and the selected groups' keys.
                if (!string.IsNullOrWhiteSpace(si.GridKey))
                {
                    sb.WithGridKey(si.GridKey, sessionGroupClassCodes);
                }
                else
                {
                    var key = MapSessionKey(si, st, ta, sessionGroupClassCodes, sessionTypeKeyMap);
                    sb.WithGridKey(key.Item1, key.Item2, sessionGroupClassCodes);
                }

                // A duration that does not parse sets no duration on the builder. The scheduler
                // then falls back to GetSessionDurationTime's handling of the session's Duration.
                if (SessionDuration.TryParse(overrideDuration, out SessionDuration duration))
                {
                    sb.WithDuration(duration);
                }

                // Missing id arrays are treated as empty. Each scheme id adds one points scheme.
                foreach (var ptId in si.PointsSchemeIds ?? new int[0])
                {
                    sb.WithHeatPoints(nhSession.Get<PointsSchemeBase>(ptId), si.SplitGridPointsByClass);
                }

                foreach (var ptId in si.ChampPointsSchemeIds ?? new int[0])
                {
                    sb.WithChampPoints(nhSession.Get<PointsSchemeBase>(ptId), si.SplitPointsByClass);
                }

                if (si.SeparateResultsByClass)
                {
                    sb.WithSeparateResultsByClass();
                }

                // The championship round is only set when this session has championship points
                // schemes and the caller passed a round.
                if ((si.ChampPointsSchemeIds ?? new int[0]).Any() && champRound != null)
                {
                    sb.WithChampRound(champRound.Value);
                }

                // Every selected competitor is placed on the grid, ordered by
                // CompetitorNumberComparer, at positions 0, 1, 2 and so on.
                if (si.AllCompetitors)
                {
                    sb.ExpectAllInGroup();

                    var ix = (short)0;

                    foreach (var c in sessionCompetitors.OrderBy(c => c.Competitor, new CompetitorNumberComparer()))
                    {
                        sb.WithCompetitor(ix++, c);
                    }
                }

                if (si.NumberOfLapsToCountForAverageLapTime != null)
                {
                    sb.WithNumberOfLapsToCountForAverageLapTime(si.NumberOfLapsToCountForAverageLapTime.Value);
                }

                if (si.AutoAssignTx)
                {
                    sb.AutoAssignTx();
                }

                // Collects grid group names that no earlier session has registered under its name
                // or group.
                var deferredGroups = new List<string>();

                if (si.Grid != null)
                {
                    if (si.Grid.GridTypeId != null)
                    {
                        sb.WithGridType(nhSession.Get<GridTypeBase>(si.Grid.GridTypeId.Value));
                    }

                    if (si.Grid.TiebreakId != null)
                    {
                        sb.WithTiebreak(nhSession.Get<GridTiebreakBase>(si.Grid.TiebreakId.Value));
                    }

                    // Each reverse flag left null in the template falls back to the promoter's
                    // default.
                    sb.WithReverseSettings(si.Grid.ReverseDnf ?? promoter.IncludeDnfInReverseGrids, si.Grid.ReverseDns ?? promoter.IncludeDnsInReverseGrids, si.Grid.ReverseDsq ?? promoter.IncludeDsqInReverseGrids);

                    // A full reverse is expressed as reversing the top 999. Otherwise ReverseTop
                    // is used, with null treated as 0 (no reversal count).
                    if (si.Grid.Reverse)
                    {
                        sb.WithReverseTop(999);
                    }
                    else
                    {
                        sb.WithReverseTop(si.Grid.ReverseTop ?? 0);
                    }

                    if (si.Grid.SelectNthDriver != null)
                    {
                        // A null offset is treated as 0.
                        sb.WithCompetitorFilter(si.Grid.SelectNthDriver.Value, si.Grid.SelectNthOffset ?? 0);
                    }

                    if (si.Grid.SplitGridByClass)
                    {
                        sb.SplitGridByClass();
                    }

                    sb.WithGridOption(si.Grid.GridOption);

                    // GroupNames is enumerated without a null check, so it must be set whenever
                    // Grid is. Names already registered add their sessions as heats, and the rest
                    // are deferred.
                    foreach (var gName in si.Grid.GroupNames)
                    {
                        if (templateGroups.TryGetValue(gName, out var heats))
                        {
                            sb.WithHeats(heats);
                        }
                        else
                        {
                            deferredGroups.Add(gName);
                        }
                    }

                    // Only applies when Grid is set. A value below 1 is a fraction of this
                    // session's competitors, rounded up, and anything else is an absolute count.
                    // Example: 0.5 with 13 competitors gives ceil(6.5) = 7, while 8 gives 8.
                    if (si.AutoQualifiers != null)
                    {
                        sb.WithNumberOfQualifiers((short)(si.AutoQualifiers < 1 ? Math.Ceiling(sessionCompetitors.Count * si.AutoQualifiers.Value) : si.AutoQualifiers.Value));
                    }

                    if (si.Skip != null)
                    {
                        sb.WithSkipFirst((short)si.Skip);
                    }

                    if (si.MergeGroups != null)
                    {
                        sb.WithQualifyingGroups(si.MergeGroups);
                    }
                }

                // Both the grid number and the callback are needed. Each returned tuple supplies
                // the grid position, the competitor and its group codes.
                if (si.HeatGridNumber != null && findGridCompetitors != null)
                {
                    var competitorsOnGrid = findGridCompetitors(si.HeatGridNumber.Value);

                    foreach (var competitor in competitorsOnGrid)
                    {
                        sb.WithCompetitor(competitor.str, competitor.evtCom, competitor.groups);
                    }
                }

                var session = sb.Build(evt);

                // An explicit template Sequence is split by the struct into round and sequence.
                // Otherwise the round counters computed above are used.
                if (si.Sequence != null)
                {
                    sessions.Add(new TemplatedSession(si.Sequence.Value, session, groupNumber, si.StartTimeOffset, si.StartDayOffset));
                }
                else
                {
                    sessions.Add(new TemplatedSession(roundNum, roundSeq, session, groupNumber, si.StartTimeOffset, si.StartDayOffset));
                }

                // This session is listed under each unresolved group name so that a merge with
                // that name can later be added to its qualifying merges.
                foreach (var deferredGroup in deferredGroups)
                {
                    if (!deferredSessionGroups.TryGetValue(deferredGroup, out var heatSessionGroup))
                    {
                        heatSessionGroup = new List<Session>();
                        deferredSessionGroups[deferredGroup] = heatSessionGroup;
                    }

                    heatSessionGroup.Add(session);
                }

                sessionsByName[si.Name] = session;

                if (!string.IsNullOrWhiteSpace(si.Group))
                {
                    if (!templateGroups.TryGetValue(si.Group, out var group))
                    {
                        group = new List<Session>();
                        templateGroups[si.Group] = group;
                    }

                    group.Add(session);
                }

                if (!string.IsNullOrWhiteSpace(si.Name))
                {
                    if (!templateGroups.TryGetValue(si.Name, out var group))
                    {
                        group = new List<Session>();
                        templateGroups[si.Name] = group;
                    }

                    group.Add(session);
                }

                // A session naming itself as repechage is not linked.
                if (si.Repecharge != null && si.Repecharge != si.Name)
                {
                    linkedMerges.Add(Tuple.Create(session, si));
                }
            }

            // Template names that match no built session are ignored. Promote is narrowed to
            // short.
            foreach (var linkedMerge in linkedMerges)
            {
                if (sessionsByName.TryGetValue(linkedMerge.Item2.Repecharge, out var repechageSession))
                {
                    linkedMerge.Item1.Repechage = repechageSession;
                    linkedMerge.Item1.NumberToQualify = (short)linkedMerge.Item2.Promote;
                }
            }

            // Sync references are resolved in a second pass so that a session can sync with one
            // defined later. Template entries that were skipped have no built session and are
            // passed over.
            foreach (var si in ta.Sessions ?? new SessionTemplateInfo[0])
            {
                if (sessionsByName.TryGetValue(si.Name, out var session))
                {
                    if (!string.IsNullOrWhiteSpace(si.SyncGridsWithSession) && sessionsByName.TryGetValue(si.SyncGridsWithSession, out var syncWithSession))
                    {
                        session.SyncGridsWithSession = syncWithSession;
                    }

                    if (!string.IsNullOrWhiteSpace(si.SyncKartAssignmentsWithSession) && sessionsByName.TryGetValue(si.SyncKartAssignmentsWithSession, out var syncKartAssignmentsWithSession))
                    {
                        session.SyncKartAssignmentsWithSession = syncKartAssignmentsWithSession;
                    }
                }
            }

            // Numbering starts at the smallest existing session number on the event, with 1 used
            // when there are none or the smallest is below 1.
            var num = Math.Max(evt.Sessions.Select(x => x.Number).OrderBy(x => x).FirstOrDefault(), 1); // find first session number
            
            TemplatedSession? previousSession = null;
            int lastDayOffset = -1;
            DateTime? currentStartTime = null;

            // OrderBy is stable, so sessions with the same day, round and sequence keep their
            // creation order.
            foreach (var templateSession in sessions.OrderBy(x => x.StartDayOffset).ThenBy(x => x.Round).ThenBy(x => x.Sequence))
            {
                // Each new day offset resets the clock to the event's scheduled start, or
                // DateTime.Now passed through RoundUp(5) when none is set, plus that many days.
                if (currentStartTime == null || templateSession.StartDayOffset != lastDayOffset)
                {
                    currentStartTime = (evt.ScheduledStartTime ?? DateTime.Now.RoundUp(5)).AddDays(templateSession.StartDayOffset);
                    lastDayOffset = templateSession.StartDayOffset;
                }

                // The first session overall keeps the base time. Every later one, including the
                // first of a new day, moves on by its own StartTimeOffset, or else by the previous
                // session's duration when that session is on the same day, so the first of a new
                // day with no offset keeps the day's base time. For example, after a 15-minute
                // session with no offset, the next one on that day starts 15 minutes later.
                currentStartTime = previousSession == null ? currentStartTime : currentStartTime.Value.Add(templateSession.StartTimeOffset ?? (previousSession.Value.StartDayOffset == lastDayOffset ? GetSessionDurationTime(previousSession.Value.Session.Duration) : TimeSpan.Zero));

                // Number is incremented per session, so numbers follow the schedule order and not
                // the template order.
                templateSession.Session.ScheduledStartTime = currentStartTime;
                templateSession.Session.Number = num++;
                nhSession.Save(templateSession.Session);

                previousSession = templateSession;
            }

            // Each rule names a template group or session name. Names not found in templateGroups
            // are ignored.
            if (ta.GenerateGridsForGroups != null)
            {
                foreach (var gridGenRule in ta.GenerateGridsForGroups)
                {
                    if (templateGroups.TryGetValue(gridGenRule.GroupName, out var gridGenSessions))
                    {
                        // Competitor groups that meet in any of the rule's sessions are gathered
                        // into shared sets. Example: sessions {A,B} and {B,C} put A, B and C into
                        // one set. A group in none of these sessions yields an empty set, which
                        // adds no competitors and finds no sessions.
                        var groupsSharingSessions = new List<HashSet<CompetitorGroup>>();

                        foreach (var grp in groups)
                        {
                            var groupSessions = gridGenSessions.Where(s => s.Groups.Any(g => g.Equals(grp))).SelectMany(s => s.Groups).Distinct().ToList();
                            // A group joins the first existing set that shares any group with its
                            // session mates, and otherwise starts a new set.
                            var hs = groupsSharingSessions.FirstOrDefault(hg => groupSessions.Any(sg => hg.Contains(sg)));

                            if (hs != null)
                            {
                                hs.AddRange(groupSessions);
                            }
                            else
                            {
                                groupsSharingSessions.Add(new HashSet<CompetitorGroup>(groupSessions));
                            }
                        }

                        foreach (var competitorGroups in groupsSharingSessions)
                        {
                            // The rule's sessions that include any group of this set, kept in the
                            // order they were registered.
                            var sessionsGroupIsIn = gridGenSessions.Where(s => s.Groups.Any(sg => competitorGroups.Contains(sg))).ToList();
                            var groupCompetitors = competitors.Where(c => competitorGroups.Contains(c.Group)).ToList().AsReadOnly();

                            if (groupCompetitors.Any())
                            {
                                // With one heat per driver, a copy of the competitors is passed
                                // through Shuffle and dealt round-robin across the sessions. Each
                                // competitor is appended at the session's current
                                // active-competitor count. Example: 5 competitors over 2 sessions
                                // put the 1st, 3rd and 5th in the first session and the 2nd and
                                // 4th in the second.
                                if (gridGenRule.HeatsPerDriver == 1)
                                {
                                    var sortedCompetitors = groupCompetitors.ToList();

                                    sortedCompetitors.Shuffle();

                                    var counter = 0;

                                    foreach (var c in sortedCompetitors)
                                    {
                                        if (counter >= sessionsGroupIsIn.Count)
                                        {
                                            counter = 0;
                                        }

                                        sessionsGroupIsIn[counter].AddCompetitor(competitor: c, gridPosition: (short)sessionsGroupIsIn[counter].ActiveRaceCompetitors.Count, qualification: "", qualifyingBreakdown: Enumerable.Empty<string>(), teamDrivers: Enumerable.Empty<string>());

                                        counter++;
                                    }
                                }
                                else if (gridGenRule.HeatsPerDriver == 2 && sessionsGroupIsIn.Count == 2)
                                {
                                    // With two heats per driver and exactly two sessions, the
                                    // first session takes the competitors in order and the second
                                    // takes them reversed. Example: a,b,c become a0 b1 c2 and then
                                    // c0 b1 a2. Any other combination of heats per driver and
                                    // session count adds nobody.
                                    var qualSession = sessionsGroupIsIn[0];
                                    var finalSession = sessionsGroupIsIn[1];
                                    var ix = (short)0;

                                    foreach (var c in groupCompetitors)
                                    {
                                        qualSession.AddCompetitor(c, ix++, "", Enumerable.Empty<string>(), Enumerable.Empty<string>());
                                    }

                                    ix = 0;

                                    foreach (var c in groupCompetitors.Reverse())
                                    {
                                        finalSession.AddCompetitor(c, ix++, "", Enumerable.Empty<string>(), Enumerable.Empty<string>());
                                    }
                                }
                            }
                            // Checked even when the set has no competitors. The grid setting is
                            // recorded as soon as any of these sessions is a timed race or a timed
                            // session.
                            if (sessionsGroupIsIn.Any(x => x.SessionType?.Id == SessionTypeEnum.TimedRace || x.SessionType?.Id == SessionTypeEnum.Timed))
                            {
                                evt.ShowGridGeneration = true;
                                evt.AddGridSetting(competitorGroups, gridGenRule.HeatsPerDriver, gridGenRule.MaxOnGrid, gridGenRule.KeepGroupsTogether);
                            }

                            // Event sessions that sync their grids with one of these sessions copy
                            // its competitors after generation.
                            foreach (var s in sessionsGroupIsIn)
                            {
                                foreach (var es in evt.Sessions.Where(es => es.SyncGridsWithSession == s).ToList())
                                {
                                    es.SyncCompetitors(s);
                                }
                            }
                        }
                    }
                }
            }

            // Merges are built in template order, which lets a later merge use an earlier one as a
            // qualifier.
            if (ta.Merges != null)
            {
                foreach (var m in ta.Merges)
                {
                    // The name prefix is applied as for sessions. Any breakdown option other than
                    // Combined is stored as Breakdown.
                    var dbMerge = new Merge
                    {
                        Events = new HashSet<Event> { evt },
                        Name = string.IsNullOrWhiteSpace(namePrefix) ? m.Name : $"{namePrefix} {m.Name}",
                        MergeOn = m.MergeOn,
                        MergeOption = m.MergeOption,
                        MergeType = nhSession.Get<MergeTypeBase>(m.MergeTypeId),
                        MergeTiebreak = m.MergeTiebreak == null ? null : new MergeTiebreak { Tiebreak = nhSession.Get<MergeTiebreakBase>(m.MergeTiebreak.TiebreakId), ApplyTo = m.MergeTiebreak.AppliesTo },
                        MergeTiebreak2 = m.MergeTiebreak2 == null ? null : new MergeTiebreak { Tiebreak = nhSession.Get<MergeTiebreakBase>(m.MergeTiebreak2.TiebreakId), ApplyTo = m.MergeTiebreak2.AppliesTo },
                        MergeTiebreak3 = m.MergeTiebreak3 == null ? null : new MergeTiebreak { Tiebreak = nhSession.Get<MergeTiebreakBase>(m.MergeTiebreak3.TiebreakId), ApplyTo = m.MergeTiebreak3.AppliesTo },
                        SessionsToCount = m.ScoresToCount,
                        SplitResultsBySubClass = m.SplitBySubClass,
                        SplitResultsByClass = m.SplitByClass,
                        BreakdownOption = m.BreakdownOption == MergeBreakdownOption.Combined? MergeBreakdownOption.Combined : MergeBreakdownOption.Breakdown,
                        PublishAsLeaderboard = m.PublishAsLeaderboard,
                        PlaceNonStartersAtBack = m.PlaceNonStartersAtBack,
                        ChampSessionTypeCode = m.ChampSessionTypeCode
                    };

                    if (m.PointsSchemeId != null)
                    {
                        dbMerge.PointSchemes.Add(new SessionPointScheme {PointSchemeType = PointSchemeType.MergeHeat, PointScheme = nhSession.Get<PointsSchemeBase>(m.PointsSchemeId.Value)});
                    }

                    // Championship qualifying schemes and the championship round are only attached
                    // when the caller passed a round.
                    if (m.ChampPointsSchemeIds != null && champRound != null)
                    {
                        foreach (var add in m.ChampPointsSchemeIds)
                        {
                            dbMerge.PointSchemes.Add(new SessionPointScheme { PointSchemeType = PointSchemeType.ChampQualifying, PointScheme = nhSession.Get<PointsSchemeBase>(add) });
                        }

                        dbMerge.ChampRound = champRound;
                    }

                    // A null or non-positive group count leaves the merge without qualifying
                    // groups.
                    if (m.NumberOfGroups != null && m.NumberOfGroups > 0)
                    {
                        dbMerge.HasQualifyingGroups = true;
                        dbMerge.NumberOfGroups = m.NumberOfGroups.Value;
                    }

                    if (m.DefaultBestLaptimeOption.HasValue)
                    {
                        dbMerge.DefaultBestLaptimeOption = m.DefaultBestLaptimeOption.Value;
                    }

                    // Each name resolves to template sessions first and to an earlier merge only
                    // when no session group has that name. Unknown names are ignored. GroupNames
                    // must be non-null.
                    foreach (var mName in m.GroupNames)
                    {
                        if (templateGroups.TryGetValue(mName, out var mergeSessionGroup))
                        {
                            foreach (var mergeSession in mergeSessionGroup)
                            {
                                dbMerge.AddQualifyingSession(mergeSession);
                            }
                        }
                        else if (createdMerges.TryGetValue(mName, out var mergeGroup))
                        {
                            dbMerge.AddQualifyingMerge(mergeGroup);
                        }
                    }

                    nhSession.Save(dbMerge);

                    merges.Add(dbMerge);
                    // A later merge with the same name replaces this entry, so later references
                    // reach the newest one.
                    createdMerges[m.Name] = dbMerge;

                    // Sessions whose grid named this merge before it existed now take it as a
                    // qualifying merge.
                    if (deferredSessionGroups.TryGetValue(m.Name, out var sg))
                    {
                        foreach (var session in sg)
                        {
                            session.QualifyingMerges.Add(dbMerge);
                        }
                    }
                }
            }
            // The sessions list is still in creation order, and the TemplatedSession values share
            // their Session objects with the schedule pass.
            return Tuple.Create(sessions.AsEnumerable(), merges.AsEnumerable());
        }

        /// <summary>
        /// Picks a one-letter code by session type. Qualifying becomes "h" when the template has
        /// any practice and "p" otherwise. A final becomes "b" when some template session names it
        /// as its repechage and "a" otherwise. Types not listed use the type's own Code. The
        /// counter key adds the joined class codes, so two heats for classes X and Y get numbers 1
        /// and 2 under key "h_X_Y", while the returned code stays "h".
        /// </summary>
        private Tuple<string, int> MapSessionKey(SessionTemplateInfo si, SessionTypeBase st, EventTemplateArgs ta, List<string> groupClassCodes, Dictionary<string, int> sessionTypeKeyMap)
        {
            string code;

            if (si.SessionTypeId == SessionTypeEnum.Practice)
            {
                code = "p";
            }
            else if (si.SessionTypeId == SessionTypeEnum.Qualifying)
            {
                code = ta.Sessions.Any(s => s.SessionTypeId == SessionTypeEnum.Practice) ? "h" : "p";
            }
            else if (si.SessionTypeId == SessionTypeEnum.TimedRace || si.SessionTypeId == SessionTypeEnum.Heat)
            {
                code = "h";
            }
            else if (si.SessionTypeId == SessionTypeEnum.Final)
            {
                if (FindLinkedSessions(si, ta.Sessions).Count > 0)
                {
                    code = "b";
                }
                else
                {
                    code = "a";
                }
            }
            else
            {
                code = st.Code;
            }

            var key = $"{code}_{string.Join("_", groupClassCodes)}";

            if (!sessionTypeKeyMap.TryGetValue(key, out var sessionTypeNum))
            {
                sessionTypeNum = 1;
            }

            // Stores the next number for this key, so each call with the same key gets a number
            // one higher than the last.
            sessionTypeKeyMap[key] = sessionTypeNum + 1;

            return Tuple.Create(code, sessionTypeNum);
        }

        /// <summary>
        /// Returns the template entries whose Repecharge equals this session's name. Only the count
        /// is used, to tell the two final codes apart.
        /// </summary>
        private IReadOnlyCollection<SessionTemplateInfo> FindLinkedSessions(SessionTemplateInfo si, SessionTemplateInfo[] sessions)
        {
            // find repecharges
            return new HashSet<SessionTemplateInfo>(sessions.Where(s => s.Repecharge == si.Name));
        }

        /// <summary>
        /// A null duration counts as 10 minutes. Lap-based durations get one extra minute on top of
        /// ToTimeSpan, and all other units use ToTimeSpan unchanged.
        /// </summary>
        private TimeSpan GetSessionDurationTime(SessionDuration sd)
        {
            var result = TimeSpan.FromMinutes(10);

            if (sd != null)
            {
                switch (sd.Units)
                {
                    default:
                        result = sd.ToTimeSpan();
                        break;
                    case SessionDuration.Unit.Laps:
                        result = sd.ToTimeSpan().Add(TimeSpan.FromMinutes(1));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Starts empty, so without WithDurations every template session keeps its own duration and
        /// none is filtered out.
        /// </summary>
        private Dictionary<string, TemplateSessionDurationInfo> _durations = new Dictionary<string, TemplateSessionDurationInfo>();

        /// <summary>
        /// Value type used as the schedule sort key. Copies share the same Session reference, so
        /// changes to the session's start time and number are seen through any copy.
        /// </summary>
        public struct TemplatedSession
        {
            /// <summary>
            /// Splits a decimal template sequence into a round, the integer part, and a sequence,
            /// the first decimal digit. The product is rounded to 9 places before flooring to
            /// absorb floating error. Example: 3.2 gives (3.2 - 3) * 10 = 2.0000000000000018, which
            /// becomes Round 3 and Sequence 2. A value of 3.25 also gives Sequence 2, and 3.0 gives
            /// Sequence 0.
            /// </summary>
            public TemplatedSession(double sequence, Session session, int groupNumber, TimeSpan? startTimeOffset, int? startDayOffset)
            {
                Round = (int)sequence;
                Sequence = (int)Math.Floor(Math.Round((sequence - (int)sequence) * 10, 9));
                Session = session;
                GroupNumber = groupNumber;
                StartTimeOffset = startTimeOffset;
                StartDayOffset = startDayOffset ?? 0;
            }

            /// <summary>
            /// Used for sessions without an explicit template sequence. It takes the round and
            /// sequence computed by Build's counters.
            /// </summary>
            public TemplatedSession(int round, double sequence, Session session, int groupNumber, TimeSpan? startTimeOffset = null, int? startDayOffset = null)
            {
                Round = round;
                Sequence = sequence;
                Session = session;
                GroupNumber = groupNumber;
                StartTimeOffset = startTimeOffset;
                StartDayOffset = startDayOffset ?? 0;
            }

            public int Round { get; }

            public double Sequence { get; }

            public Session Session { get; }

            public int GroupNumber { get; }

            /// <summary>
            /// When set, this offset replaces the previous session's duration as the gap before
            /// this session, including for the first session of a new day.
            /// </summary>
            public TimeSpan? StartTimeOffset { get; set; }

            public int StartDayOffset { get; set; }
        }
    }
}
