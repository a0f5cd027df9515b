/*
 * Builds or rebuilds the practice, heat and final grids for one event from grid templates, then
 * schedules and renumbers the event's sessions in one transaction. Execute loads the event, the
 * requested groups, their competitors and the non-deleted points schemes, feeds the request
 * settings into a TemplateGridBuilder, and lets it create sessions, optionally against a merge
 * already stored for the event. After the commit it sends SessionAdded for sessions that had no id
 * before saving and SessionUpdated for those that did. GetPoints turns selected scheme ids into
 * loaded schemes.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using RaceManagement.Core.Data;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ObriNoService.Command
{
    public class CreateOrUpdateHeatGridsImpl : CommandImplBase<CreateOrUpdateHeatGridsArgs, CreateOrUpdateHeatGridsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly ITemplateRepository _templateRepository;
        private readonly IMessenger _messenger;

        public CreateOrUpdateHeatGridsImpl(ISession nhSession, ITemplateRepository templateRepository, IMessenger messenger)
        {
            _nhSession = nhSession;
            _templateRepository = templateRepository;
            _messenger = messenger;
        }

        public override CreateOrUpdateHeatGridsArgs.Response Execute(CreateOrUpdateHeatGridsArgs args)
        {
            // Groups are fetched eagerly with the event because the group count decides the group
            // name below.
            Event evt = _nhSession.QueryOver<Event>()
              .Where(e => e.Id == args.EventId)
              .Fetch(e => e.Groups).Eager
              .SingleOrDefault();

            // An unknown event id fails the whole command before anything is changed.
            if (evt == null)
                throw new ArgumentException($"Event {args.EventId} not found");

            // Request ids with no matching row are simply absent from the result, so the builder
            // only sees groups that exist.
            var dbGroups = _nhSession.QueryOver<CompetitorGroup>().WhereRestrictionOn(g => g.Id).IsIn(args.Groups.Select(x => x.Id).ToArray()).List();

            // With exactly one group in the event the group name is left empty; otherwise the name
            // from the settings is used.
            string groupName = evt.Groups.Count() == 1 ? "" : args.Settings.GroupName;

            var competitors = evt.GetGroupCompetitors(dbGroups).ToList();

            TemplateGridBuilder builder = new TemplateGridBuilder(_templateRepository, args.Settings.GridTemplatesDirectory)
              .WithTrack(evt.Track)
              .WithGroups(dbGroups)
              .WithGroupName(groupName)
              .WithCompetitors(competitors);

            // Only non-deleted schemes are mapped by id, so GetPoints silently drops ids of
            // deleted or unknown schemes.
            var pointsMap = _nhSession.QueryOver<PointsSchemeBase>()
                                    .Where(ps => ps.Deleted == false)
                                    .List()
                                    .ToDictionary(ps => ps.Id, ps => ps);


            List<Session> createdSessions;
            List<Session> updatedSessions;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                evt.GridTemplateDirectory = args.Settings.GridTemplatesDirectory;

                builder.HeatGridPoints = GetPoints(pointsMap, args.Settings.HeatGridPoints);
                builder.HeatChampPoints = GetPoints(pointsMap, args.Settings.HeatChampPoints);
                builder.HeatChampRound = args.Settings.HeatChampRound;

                // Load returns a proxy without checking the row, so a missing session type only
                // fails when the builder first uses it.
                builder.PracticeSessionType = _nhSession.Load<SessionTypeBase>(1);
                builder.HeatSessionType = _nhSession.Load<SessionTypeBase>(4);
                builder.FinalSessionType = _nhSession.Load<SessionTypeBase>(7);

                builder.PracticeGroups = args.Settings.PracticeType;
                // Only the exact text "Split grids" turns split grids on; any other value,
                // including null, gives false.
                builder.SplitGrid = args.Settings.SplitOrMixedSelection == "Split grids";
                builder.SplitFinals = args.Settings.SplitFinals;
                builder.HeatsPerCompetitor = args.Settings.HeatsPerDriver;
                builder.MaxInRace = args.Settings.MaxOnGrid;
                builder.FirstHeatInRegistrationOrder = evt.Promoter.FirstHeatInOrderOfEntry;
                builder.LateEntriesOnBackOfGrid = args.Settings.LateEntriesOnBackOfGrid;

                SessionDuration duration;

                // Each duration is set only when its text parses; an unparsable or empty value
                // leaves the builder's own default in place.
                if (SessionDuration.TryParse(args.Settings.PracticeDuration, out duration))
                {
                    builder.PracticeDuration = duration;
                }
                
                if (SessionDuration.TryParse(args.Settings.HeatDuration, out duration))
                {
                    builder.HeatDuration = duration;
                }
                
                if (SessionDuration.TryParse(args.Settings.FinalDuration, out duration))
                {
                    builder.FinalDuration = duration;
                }

                // Get returns null for an unknown id, so the tiebreak and final grid type can
                // reach the builder as null.
                builder.GridTiebreak = _nhSession.Get<GridTiebreakBase>(args.Settings.Tiebreak);
                builder.FinalGridType = _nhSession.Get<GridTypeBase>(args.Settings.GridType);

                Merge merge = null;

                // Merge settings are used only when grid type id is 5 and settings were sent;
                // otherwise merge stays null.
                if (args.Settings.GridType == 5 && args.Settings.MergeSettings != null)
                {
                    var mergeSettings = args.Settings.MergeSettings;

                    MergeTypeBase mergeType = _nhSession.Load<MergeTypeBase>(mergeSettings.MergeTypeId);
                    MergeOptions mergeOption = mergeSettings.MergeOption;
                    List<Tuple<MergeTiebreakBase, MergeTiebreakApplication>> mergeTiebreaks = new List<Tuple<MergeTiebreakBase, MergeTiebreakApplication>>();

                    // Up to three tiebreaks are added in slot order, skipping ids of zero or less;
                    // for example ids 4, 0, 2 give two entries, slot 1 then slot 3.
                    if (mergeSettings.MergeTiebreak1Id > 0)
                        mergeTiebreaks.Add(Tuple.Create(_nhSession.Load<MergeTiebreakBase>(mergeSettings.MergeTiebreak1Id), mergeSettings.MergeApplication1));
                    if (mergeSettings.MergeTiebreak2Id > 0)
                        mergeTiebreaks.Add(Tuple.Create(_nhSession.Load<MergeTiebreakBase>(mergeSettings.MergeTiebreak2Id), mergeSettings.MergeApplication2));
                    if (mergeSettings.MergeTiebreak3Id > 0)
                        mergeTiebreaks.Add(Tuple.Create(_nhSession.Load<MergeTiebreakBase>(mergeSettings.MergeTiebreak3Id), mergeSettings.MergeApplication3));

                    builder.WithMerge(mergeType, mergeOption, MergeGrouping.Driver, mergeTiebreaks, mergeSettings.ScoresToCount, mergeSettings.SplitByClass);

                    // MergeGridKey is read after WithMerge, since the builder derives it from the
                    // merge settings just given.
                    var mergeGridKey = builder.MergeGridKey;
                    Event mergeEvent = null;

                    // Looks for a merge already linked to this event with the same grid key;
                    // Take(1) keeps SingleOrDefault from throwing if several match.
                    merge = _nhSession.QueryOver<Merge>()
                     .JoinAlias(m => m.Events, () => mergeEvent)
                     .Where(() => mergeEvent.Id == evt.Id)
                     .And(m => m.GridKey == mergeGridKey)
                     .Take(1)
                     .SingleOrDefault();
                }

                builder.ChampRound = args.Settings.RoundNumber;
                builder.PracticeGroups = args.Settings.PracticeType;

                foreach (var finalItem in args.Settings.FinalsSettings)
                {
                    string finalCode = finalItem.FinalCode;
                    string finalName = finalItem.FinalName;
                    int autoQualifiers = finalItem.NumberOfAutoQualifiers;
                    int numToPromote = finalItem.NumberToPromote;
                    int[] finalChampPoints = finalItem.ChampPoints;
                    // A null ChampPoints array gives an empty scheme list, and ids with no row are
                    // dropped rather than failing.
                    PointsSchemeBase[] finalChampPointsScheme = finalChampPoints?.Select(cp=>_nhSession.Get<PointsSchemeBase>(cp)).Where(x=>x != null).ToArray()??new PointsSchemeBase[0];

                    builder.WithFinal(finalCode, finalName, autoQualifiers, numToPromote, finalChampPointsScheme);
                }

                var racesToCreate = args.SessionGrids.Select(x => x.CreateNewRaceInfo(_nhSession)).ToList();
                var (created, updatedMerge) = builder.CreateSessions(evt, racesToCreate, merge);
                // An id of 0 marks a session not yet saved, so it counts as created; a positive id
                // marks an existing session being updated.
                createdSessions = created.Where(x => x.Id == 0).ToList();
                updatedSessions = created.Where(x => x.Id > 0).ToList();

                // The first heat with a non-blank grid key, new sessions checked first, supplies
                // the grid key used to find older heats.
                var firstHeat = createdSessions.Concat(updatedSessions).FirstOrDefault(s => s.SessionType?.Id == SessionTypeEnum.Heat && !string.IsNullOrWhiteSpace(s.GridKey));

                if (firstHeat != null)
                {
                    // Saved heats of the same class group that the builder did not update lose
                    // their competitors; ToList takes a snapshot before the loop changes them.
                    foreach (var h in evt.FindSessionsForClassGroup(firstHeat.GridKey, "H").Where(h=>h.Id>0 && !updatedSessions.Any(s=>s.Id == h.Id)).ToList())
                    {
                        h.ClearCompetitors();
                        _nhSession.SaveOrUpdate(h);
                    }
                }

                // Start times are worked out only when the event itself has one, and only for new
                // sessions still lacking a time.
                if (evt.ScheduledStartTime != null)
                {
                    Session lastHeatSession = null;

                    var hasntTiming = createdSessions.Where(s=>s.ScheduledStartTime == null);

                    foreach (var ses in hasntTiming)
                    {
                        // The session type prefix is the grid key up to the first underscore; a
                        // key "H_A_1" gives "H", matched below as "H_".
                        var sesType = ses.GridKey == null ? "" : ses.GridKey.Split(new[] { '_' }).FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(sesType))
                        {
                            sesType = $"{sesType}_";

                            // This list holds every timed session in the event, sorted by start,
                            // taken before the current session gets a time.
                            var sessionsOfType = evt.Sessions.Where(s => s.ScheduledStartTime != null).OrderBy(s=>s.ScheduledStartTime).ToList();

                            // The latest timed session with the same prefix is preferred; if none
                            // exists, the latest timed session of any type is used.
                            var latestSession = sessionsOfType.LastOrDefault(s => s.GridKey != null && s.GridKey.StartsWith(sesType))
                            ?? sessionsOfType.LastOrDefault();

                            if (latestSession == null)
                            {
                                ses.ScheduledStartTime = evt.ScheduledStartTime;
                            }
                            else
                            {
                                // If the session placed in the previous pass starts later than the
                                // chosen one, the new session follows it instead, so sessions
                                // placed here run one after another.
                                if (lastHeatSession != null && latestSession.ScheduledStartTime < lastHeatSession.ScheduledStartTime)
                                {
                                    latestSession = lastHeatSession;
                                }

                                // Start is the previous start plus its duration plus a three
                                // minute gap; a 10:00 start with an 8 minute duration gives 10:11.
                                ses.ScheduledStartTime = latestSession.ScheduledStartTime.Value.Add(latestSession.Duration.ToTimeSpan().Add(ObriNo.Core.Extensions.TimeSpanExtensions.Minutes(3)));

                                var last = ses;

                                // Each timed session that started after the chosen one is pushed
                                // back in turn, starting three minutes after the one before it
                                // ends.
                                foreach (var s in sessionsOfType.Where(s=> s != ses && s.ScheduledStartTime > latestSession.ScheduledStartTime))
                                {
                                    s.ScheduledStartTime = last.ScheduledStartTime.Value.Add(last.Duration.ToTimeSpan().Add(ObriNo.Core.Extensions.TimeSpanExtensions.Minutes(3)));

                                    last = s;
                                }
                            }

                            // Only sessions with a non-blank prefix become the reference for the
                            // next pass.
                            lastHeatSession = ses;
                        }
                    }
                }

                // Renumber

                int number = 1;

                // Numbers run from 1 in start-time order; sessions with no start time sort first,
                // and ties keep their collection order.
                foreach (var s in evt.Sessions.OrderBy(s => s.ScheduledStartTime))
                {
                    s.Number = number++;
                }

                // The builder returns a merge only when one needs saving.
                if (updatedMerge != null)
                {
                    _nhSession.SaveOrUpdate(updatedMerge);
                }

                // Notifications are sent only after the commit, so nothing is announced when an
                // exception aborts the transaction.
                tx.Commit();
            }

            if (createdSessions != null)
            {
                foreach (var ses in createdSessions)
                {
                    _messenger.Send(new SessionAdded() { EventId = ses.Event.Id, SessionId = ses.Id });
                }
            }

            if (updatedSessions != null)
            {
                foreach (var evtSes in updatedSessions)
                {
                    _messenger.Send(new SessionUpdated() { SessionId = evtSes.Id, EventId = evtSes.Event.Id });
                }
            }

            return Success(new CreateOrUpdateHeatGridsArgs.Response());
        }

        /// <summary>
        /// Keeps the order of the selected ids, repeats duplicates, skips ids missing from the map
        /// and returns an empty list for null.
        /// </summary>
        private IList<PointsSchemeBase> GetPoints(Dictionary<int, PointsSchemeBase> pointsMap, int[] selectedPoints)
        {
            var points = new List<PointsSchemeBase>();

            if (selectedPoints != null)
            {
                foreach (var cp in selectedPoints)
                {
                    PointsSchemeBase pointsScheme;
                    if (pointsMap.TryGetValue(cp, out pointsScheme))
                    {
                        points.Add(pointsScheme);
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// The injected session is disposed here, so this command owns it and it must not be used
        /// afterwards.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
