/*
 * Turns a set of competitor groups and competitors into practice, heat and final sessions for an
 * event, plus an optional points merge. Callers configure the builder through its With… methods
 * and properties, then call CreateHeats to get in-memory heat line-ups, which they pass back to
 * CreateSessions or UpdateHeats to produce Session objects. Heat line-ups come from grid templates
 * loaded through the repository. Competitors are mapped onto each template's numbered slots either
 * at random or by registration order, with late entries spread over the least-filled heats.
 * Session lookups by grid key let a rebuild reuse the event's existing sessions.
 */
using RaceManagement.Core.Builders;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Comparers;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// WithGroups, WithCompetitors and WithTrack must have run before CreateHeats, because
    /// grouping, the competitor list and the track name are read without null checks.
    /// </summary>
    public class TemplateGridBuilder
    {
        /// <summary>
        /// Source of the grid templates; every load passes the per-call competitor counts plus
        /// HeatsPerCompetitor, KeepGroupsTogether and the directory override.
        /// </summary>
        private readonly ITemplateRepository _templateRepository;
        private readonly string _gridTemplatesDirectoryOverride;
        /// <summary>
        /// The same list object the caller passed to WithGroups; ApplyTemplate may swap its first
        /// two entries in place, and that order is then seen by practice and final building.
        /// </summary>
        private IList<CompetitorGroup> _groups;
        private List<EventCompetitor> _competitors;
        private string _groupName;
        /// <summary>
        /// Derived once in WithGroups and appended to every practice, heat and merge grid key, so
        /// the keys stay stable for the same set of groups.
        /// </summary>
        private string _keySuffix;
        private Track _track;
        /// <summary>
        /// Set only by WithMerge; while false, no merge is created and MergeGridKey is empty.
        /// </summary>
        private bool _createMerge;
        private MergeTypeBase _mergeType;
        private MergeOptions _mergeOpt;
        private MergeGrouping _mergeGrp;
        private List<Tuple<MergeTiebreakBase, MergeTiebreakApplication>> _mergeTiebreaks;
        private int _mergeScoresToCount;
        private bool _mergeSplitByClass;
        /// <summary>
        /// Finals starts as an empty list, so CreateFinals produces no sessions until WithFinal is
        /// called.
        /// </summary>
        public TemplateGridBuilder(ITemplateRepository templateRepository, string gridTemplatesDirectoryOverride)
        {
            _templateRepository = templateRepository;
            _gridTemplatesDirectoryOverride = gridTemplatesDirectoryOverride;
            Finals = new List<FinalsSettings>();
        }

        public TemplateGridBuilder WithGroups(IList<CompetitorGroup> groups)
        {
            _groups = groups;
            // Group keys are sorted before joining, so the same groups in any order give the same
            // suffix: groups keyed "b" and "a" give "a_b".
            _keySuffix = string.Join("_", _groups.Select(g => g.GenerateGridKey()).OrderBy(x => x)).Trim();

            return this;
        }

        public TemplateGridBuilder WithGroupName(string groupName)
        {
            _groupName = groupName;
            return this;
        }

        public TemplateGridBuilder WithCompetitors(List<EventCompetitor> competitors)
        {
            _competitors = competitors;
            return this;
        }

        public TemplateGridBuilder WithTrack(Track track)
        {
            _track = track;
            return this;
        }

        /// <summary>
        /// Stores the merge settings and turns merge creation on; CreateMerge reads at most the
        /// first three tiebreaks from the list.
        /// </summary>
        public TemplateGridBuilder WithMerge(MergeTypeBase mergeType, MergeOptions mergeOpt, MergeGrouping mergeGrp,
            List<Tuple<MergeTiebreakBase, MergeTiebreakApplication>> tiebreaks, int scoresToCount, bool splitByClass)
        {
            _createMerge = true;
            _mergeType = mergeType;
            _mergeOpt = mergeOpt;
            _mergeGrp = mergeGrp;
            _mergeTiebreaks = tiebreaks;
            _mergeScoresToCount = scoresToCount;
            _mergeSplitByClass = splitByClass;
            return this;
        }

        /// <summary>
        /// Empty when no merge is configured, otherwise the shared key suffix with a fixed prefix,
        /// so a rebuilt merge keeps the same key.
        /// </summary>
        public string MergeGridKey => _createMerge ? "gridMerge_" + _keySuffix : "";
        public IList<PointsSchemeBase> HeatGridPoints { get; set; }
        public IList<PointsSchemeBase> HeatChampPoints { get; set; }
        public short? HeatChampRound { get; set; }
        public int MaxInRace { get; set; }
        public int HeatsPerCompetitor { get; set; }
        public bool LateEntriesOnBackOfGrid { get; set; }
        public SessionTypeBase PracticeSessionType { get; set; }
        public SessionDuration PracticeDuration { get; set; }
        public SessionTypeBase HeatSessionType { get; set; }
        public SessionDuration HeatDuration { get; set; }
        public SessionTypeBase FinalSessionType { get; set; }
        public SessionDuration FinalDuration { get; set; }
        public string PracticeGroups { get; set; }
        public GridTypeBase FinalGridType { get; set; }
        public short? ChampRound { get; set; }
        public GridTiebreakBase GridTiebreak { get; set; }
        public bool SplitGrid { get; set; }
        public bool SplitFinals { get; set; }
        public bool FirstHeatInRegistrationOrder { get; set; }
        public bool KeepGroupsTogether { get; set; }
        public int NumberOfPracticeResults { get; set; }
        public int NumberOfPracticeGrids { get; set; }
        public int NumberOfPracticeCompetitorResults { get; set; }
        public int NumberOfHeatResults { get; set; }
        public int NumberOfHeatGrids { get; set; }
        public int NumberOfHeatCompetitorResults { get; set; }
        public int NumberOfFinalResults { get; set; }
        public int NumberOfFinalGrids { get; set; }
        public int NumberOfFinalCompetitorResults { get; set; }
        public string Mode { get; set; }
        /// <summary>
        /// Read-only reference, filled by WithFinal; the order of additions decides letters and
        /// repechage links in CreateFinals.
        /// </summary>
        public List<FinalsSettings> Finals { get; }

        /// <summary>
        /// Settings for one final; NumberToPromote is used only when this final receives a
        /// repechage from the final built just before it.
        /// </summary>
        public class FinalsSettings
        {
            public string FinalCode { get; set; }
            public string FinalName { get; set; }
            public int NumberOfAutoQualifiers { get; set; }
            public int NumberToPromote { get; set; }
            public IEnumerable<PointsSchemeBase> ChampPoints { get; set; }
        }

        /// <summary>
        /// Appends to Finals, so finals should be added from the top final down; CreateFinals
        /// builds them in reverse.
        /// </summary>
        public TemplateGridBuilder WithFinal(string code, string name, int autoQualifiers, int toPromote, IEnumerable<PointsSchemeBase> champPointSchemes)
        {
            Finals.Add(new FinalsSettings()
            {
                FinalCode = code,
                FinalName = name,
                NumberOfAutoQualifiers = autoQualifiers,
                NumberToPromote = toPromote,
                ChampPoints = champPointSchemes
            });
            return this;
        }

        /// <summary>
        /// Produces heat line-ups only; no sessions are created until CreateSessions or UpdateHeats
        /// is given the returned list.
        /// </summary>
        public List<NewRaceInfo> CreateHeats()
        {
            return ApplyTemplate(_competitors);
        }

        /// <summary>
        /// Works on a copy made by ToList, so the caller's sequence keeps its order; keys run 1 to
        /// N in the order left by Shuffle, matching the slot numbers a template uses.
        /// </summary>
        private static IDictionary<int, EventCompetitor> RandomizeCompetitors(IEnumerable<EventCompetitor> competitors)
        {
            var inRace = competitors.ToList();
            inRace.Shuffle();
            var number = 1;
            return inRace.ToDictionary(c => number++, c => c);
        }

        /// <summary>
        /// Heats accumulate in one list across every group pass, so with a split grid later groups
        /// are added into the same Heat 1, Heat 2 races built for the first group rather than
        /// getting races of their own.
        /// </summary>
        private List<NewRaceInfo> ApplyTemplate(IList<EventCompetitor> competitors)
        {
            var heats = new List<NewRaceInfo>();

            // This is an alias, not a copy, so the swap below reorders _groups for the rest of the
            // builder.
            var groups = _groups;

            // Without a split grid there is a single pass, and the group filters below let every
            // competitor through.
            var numGroupsToIterate = SplitGrid ? groups.Count : 1;

            // if split grid is set and there is more than one competitor group, check to see if
            // the first group is made up of novices only.  If that is the case, swap
            // the first two groups so that we run the non-novice class first and the novice class
            // second.
            if (SplitGrid && groups.Count > 1)
            {
                // All returns true on an empty sequence, so the swap also happens when no
                // competitor belongs to the first group.
                if (competitors.Where(c => c.Group.Id == groups[0].Id).All(x => x.IsNovice))
                {
                    var tmp = groups[0];
                    groups[0] = groups[1];
                    groups[1] = tmp;
                }
            }

            // build a grid for each group
            for (var grp = 0; grp < numGroupsToIterate; grp++)
            {
                // create expert competitor list
                var experts = competitors.Where(c => !SplitGrid || c.Group.Id == groups[grp].Id)
                    .Where(c => !c.IsNovice).ToList();

                // create novice competitor list
                var novices = competitors.Where(c => !SplitGrid || c.Group.Id == groups[grp].Id)
                    .Where(c => c.IsNovice).ToList();

                // These caps are passed to the expert and novice routines as the per-heat size
                // requested from the template.
                var maxExpertsPerHeat = 0;
                var maxNovicesPerHeat = 0;

                // number of competitors is smaller than the heat size, go ahead and set these to the
                // total number of competitors respectively
                if (MaxInRace >= competitors.Count)
                {
                    maxExpertsPerHeat = experts.Count;
                    maxNovicesPerHeat = novices.Count;
                }
                // otherwise do things the old fashioned way
                else
                {
                    // Example: 20 competitors, 3 heats each, MaxInRace 12 gives 60 slots and 5
                    // heats; 4 novices give ceil(12/5) = 3 per heat and 16 experts give ceil(48/5)
                    // = 10.
                    var newTotalCompetitorsPlusLEs = competitors.Count * HeatsPerCompetitor;
                    var numberOfHeats = (int) Math.Ceiling(newTotalCompetitorsPlusLEs / (double)MaxInRace);
                    maxNovicesPerHeat = (int) Math.Ceiling((double)novices.Count * HeatsPerCompetitor / numberOfHeats);
                    maxExpertsPerHeat = (int) Math.Ceiling((double)experts.Count * HeatsPerCompetitor / numberOfHeats);
                }

                // add experts
                if (experts.Count > 0)
                {
                    // Experts are placed first so that novices can then be slotted into the heats
                    // they built.
                    AddExpertCompetitors(experts, maxExpertsPerHeat, heats, LateEntriesOnBackOfGrid);
                }

                // add novices
                if (novices.Count > 0)
                {
                    // add solo novices
                    if (experts.Count == 0)
                    {
                        // With no experts in this pass the novices are gridded like experts,
                        // getting heats of their own instead of being fitted into existing ones.
                        AddExpertCompetitors(novices, maxNovicesPerHeat, heats, LateEntriesOnBackOfGrid);
                    }
                    // add novices to their own heats
                    else
                    {
                        AddNoviceCompetitors(novices, maxNovicesPerHeat, heats, LateEntriesOnBackOfGrid,
                            MaxInRace);
                    }
                }
            }

            return heats;
        }

        /// <summary>
        /// Fills heats from a template, reusing the heats list by index, so a second group's
        /// competitors go behind those already in Heat 1, Heat 2 and so on; late entries are held
        /// back and appended at the end.
        /// </summary>
        private void AddExpertCompetitors(IList<EventCompetitor> competitors, int maxCompetitors, List<NewRaceInfo> heats, bool lateEntriesOnBackOfGrid)
        {
            // everybody on the early entry list is expected to run the first set of heats *a*
            var initialCompetitors = competitors.Where(c => !lateEntriesOnBackOfGrid || !c.IsLateEntry).ToList();
            // When late entries are not pushed to the back, this list stays empty and late entries
            // are gridded with everyone else.
            var lateCompetitors = competitors.Where(c => lateEntriesOnBackOfGrid && c.IsLateEntry).ToList();

            var onlyLateCompetitors = false;

            // well...unless there are no early entries *a*, in which case we're forced to create a
            // heat with all of these late entries on the back of the grid....ARGGGH
            if (initialCompetitors.Count == 0)
            {
                // The template is then built from the late entries alone, and they are mapped by
                // registration order instead of at random.
                initialCompetitors = lateCompetitors;
                lateCompetitors = new List<EventCompetitor>();
                onlyLateCompetitors = true;
            }

            // get a tree branch for the number of competitors we're going to use.
            var template =
                _templateRepository.Load(initialCompetitors.Count, Math.Min(initialCompetitors.Count, maxCompetitors),
                    HeatsPerCompetitor, true, KeepGroupsTogether, _gridTemplatesDirectoryOverride);

            // generate a map of heat position to competitor
            var inRace = (FirstHeatInRegistrationOrder || onlyLateCompetitors)
                ? MapFirstHeatCompetitors(initialCompetitors, template)
                : RandomizeCompetitors(initialCompetitors);

            // build the heats
            var heatIndex = 1;
            // Each template heat is a sequence of slot numbers, looked up in inRace; a slot number
            // missing from the map makes the dictionary indexer throw.
            foreach (var heat in template.Heats)
            {
                // create or retrieve a race info to represent the heat
                NewRaceInfo newRaceInfo;
                // Heats created by an earlier group pass are reused by position, so template heat
                // 1 always lands in race 1.
                if (heats.Count >= heatIndex)
                {
                    newRaceInfo = heats[heatIndex - 1];
                }
                else
                {
                    // A race is created only when this template has more heats than already exist;
                    // its name uses _groupName and the heat number, and it needs _track to be set.
                    newRaceInfo = new NewRaceInfo($"{_groupName} Heat {heatIndex}", _track.Name, heat.Count, 0,
                        HeatSessionType, HeatGridPoints, HeatChampPoints)
                    {
                        SplitByClass = SplitGrid
                    };
                    // add the newly created race info to the collection
                    heats.Add(newRaceInfo);
                }

                // build qualification list
                var queueNum = (short) (newRaceInfo.NumberOfCompetitors == 0
                    ? 0
                    : newRaceInfo.Qualifications.Max(x => x.Position) + 1);
                // An odd start is bumped to the next even number, so each group added to a shared
                // race starts on an even position; existing positions 0 to 6 give 7, which becomes
                // 8.
                if (queueNum % 2 == 1)
                {
                    queueNum++;
                }

                foreach (var entrant in heat)
                {
                    // Positions increase by one per entrant, following the template's slot order.
                    newRaceInfo.AddQualification(new Qualification(inRace[entrant], queueNum++, string.Empty,
                        Enumerable.Empty<string>(),
                        Enumerable.Empty<string>(), false, false, false));
                }

                heatIndex++;
            }

            // add the late entries to the end of the heats
            foreach (var comp in lateCompetitors.OrderBy(x => x.RegistrationOrder))
            {
                // add to each newRaceInfo until we've added them to the number of defined heats
                foreach (var newHeat in heats.OrderBy(r => r.NumberOfCompetitors).Take(HeatsPerCompetitor))
                {
                    // The position follows on from the heat's highest position, so gaps left
                    // between groups do not cause a clash.
                    var pos = (short) (newHeat.NumberOfCompetitors == 0
                        ? 0
                        : newHeat.Qualifications.Max(x => x.Position) + 1);
                    // The least-filled HeatsPerCompetitor races are chosen again for each late
                    // entrant, so successive late entries spread over different races; late
                    // entries are taken in registration order.
                    newHeat.AddQualification(new Qualification(comp, pos, string.Empty, Enumerable.Empty<string>(),
                        Enumerable.Empty<string>(), false, false, false));
                }
            }
        }

        /// <summary>
        /// Fits novices into races that already hold experts, filling the emptiest races first, and
        /// then moves entrants out of any race that ends up larger than totalMaxPerSession.
        /// </summary>
        private void AddNoviceCompetitors(List<EventCompetitor> noviceCompetitors, int maxNovices, List<NewRaceInfo> newRaces, bool lateEntriesOnBackOfGrid, int totalMaxPerSession)
        {
            // everybody on the early entry list is expected to run the first set of heats *a*
            var initialCompetitors = noviceCompetitors.Where(c => !lateEntriesOnBackOfGrid || !c.IsLateEntry).ToList();
            // late entries go on the back of the grid *b*
            var lateCompetitors = noviceCompetitors.Where(c => lateEntriesOnBackOfGrid && c.IsLateEntry).ToList();
            // A local copy, so switching to registration order for an all-late field does not
            // change the FirstHeatInRegistrationOrder property.
            var firstHeatInRegistrationOrder = FirstHeatInRegistrationOrder;

            // well...unless there ARE no early entries *b*.  That seems entirely possible because this
            // will be mostly solo novices.
            if (initialCompetitors.Count == 0 && lateCompetitors.Count > 0)
            {
                // If there are neither early nor late novices, both branches below are skipped and
                // nothing is added.
                initialCompetitors = lateCompetitors;
                lateCompetitors = new List<EventCompetitor>();
                firstHeatInRegistrationOrder = true;
            }

            // A single novice needs no template and goes straight into the HeatsPerCompetitor
            // least-filled races.
            if (initialCompetitors.Count == 1)
            {
                foreach (var heat in newRaces.OrderBy(x => x.NumberOfCompetitors).Take(HeatsPerCompetitor))
                {
                    var queueNum = (short) (heat.NumberOfCompetitors == 0
                        ? 0
                        : heat.Qualifications.Max(x => x.Position) + 1);
                    heat.AddQualification(new Qualification(initialCompetitors[0], queueNum, string.Empty,
                        Enumerable.Empty<string>(), Enumerable.Empty<string>(), false, false, false));
                }
            }
            else if (initialCompetitors.Count > 1)
            {
                // The per-heat size spreads novice slots over the existing races: 4 novices, 3
                // heats each, 5 races give ceil(12/5) = 3.
                var initNewNumPerHeat =
                    (int) Math.Ceiling((double) initialCompetitors.Count * HeatsPerCompetitor / newRaces.Count);
                var template =
                    _templateRepository.Load(initialCompetitors.Count,
                        Math.Min(initialCompetitors.Count, initNewNumPerHeat), HeatsPerCompetitor, true,
                        KeepGroupsTogether, _gridTemplatesDirectoryOverride);

                var inRace = (firstHeatInRegistrationOrder)
                    ? MapFirstHeatCompetitors(initialCompetitors, template)
                    : RandomizeCompetitors(initialCompetitors);

                var newRaceIndex = 0;
                // A snapshot sorted by size, used both to pair template heats with races and for
                // the balancing pass below.
                var newRacesList = newRaces.OrderBy(x => x.NumberOfCompetitors).ToList();
                // The largest template heat is paired with the emptiest race, the next largest
                // with the next emptiest, and so on.
                foreach (var heat in template.Heats.OrderByDescending(x => x.Count))
                {
                    NewRaceInfo newRaceInfo;
                    // Template heats beyond the existing races get new races, which are added to
                    // newRaces but not to this snapshot.
                    if (newRacesList.Count > newRaceIndex)
                    {
                        newRaceInfo = newRacesList[newRaceIndex];
                    }
                    else
                    {
                        newRaceInfo = new NewRaceInfo($"{_groupName} Heat {newRaceIndex + 1}", _track.Name,
                            heat.Count, 0, HeatSessionType, HeatGridPoints, HeatChampPoints)
                        {
                            SplitByClass = SplitGrid
                        };
                        newRaces.Add(newRaceInfo);
                    }

                    // Unlike the expert routine, the start position is not rounded to even;
                    // novices follow straight after the highest existing position.
                    var queueNum = (short) (newRaceInfo.NumberOfCompetitors == 0
                        ? 0
                        : newRaceInfo.Qualifications.Max(x => x.Position) + 1);
                    foreach (var entrant in heat)
                    {
                        newRaceInfo.AddQualification(new Qualification(inRace[entrant], queueNum++, string.Empty,
                            Enumerable.Empty<string>(),
                            Enumerable.Empty<string>(), false, false, false));
                    }

                    newRaceIndex++;
                }

                // if any of the newly built heats exceeds the total allowed per session...
                // we need to normalize out the heat counts to something that makes sense.
                if (newRacesList.Any(r => r.NumberOfCompetitors > totalMaxPerSession))
                {
                    // we'll repopulate an ordered list of heats
                    var heatsToBalance = newRacesList.OrderByDescending(x => x.NumberOfCompetitors).ToList();

                    // loop through the heats to balance
                    for (int i = 0; i < heatsToBalance.Count; i++)
                    {
                        var competitiveHeat = heatsToBalance[i];

                        // The snapshot is ordered from fullest to emptiest, so an over-full race
                        // is only drained into races later in that order.
                        if (competitiveHeat.NumberOfCompetitors > totalMaxPerSession)
                        {
                            bool didMove = false;
                            // The entrant at the last index of Qualifications is the one moved,
                            // and at most one entrant leaves each over-full race.
                            var competitorToMove =
                                competitiveHeat.Qualifications[competitiveHeat.NumberOfCompetitors - 1];

                            // The loop keeps running after a move, but didMove stops any further
                            // moves for this race.
                            for (int j = (i + 1); j < heatsToBalance.Count; j++)
                            {
                                if (!didMove)
                                {
                                    var potentialHeat = heatsToBalance[j];
                                    if ((potentialHeat.NumberOfCompetitors < totalMaxPerSession) &&
                                        (!potentialHeat.Qualifications.Any(q =>
                                            q.EventCompetitorId == competitorToMove.EventCompetitorId)))
                                    {
                                        // perform the move
                                        competitiveHeat.RemoveQualification(competitorToMove);
                                        // Example: with a limit of 10, a race holding 11 hands its
                                        // last entrant to the first later race holding 9 or fewer
                                        // that does not already have that competitor.
                                        var pos = potentialHeat.NumberOfCompetitors;
                                        competitorToMove.Position = (short) (pos);
                                        potentialHeat.AddQualification(competitorToMove);
                                        didMove = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // add the late entries to the end of the heats
            foreach (var comp in lateCompetitors.OrderBy(x => x.RegistrationOrder))
            {
                // add to each newRaceInfo until we've added them to the total number of allowed heats for the
                // multiheat setting
                foreach (var newHeat in newRaces.OrderBy(r => r.NumberOfCompetitors).Take(HeatsPerCompetitor))
                {
                    // The same spreading rule as for expert late entries: each late novice goes
                    // into the least-filled HeatsPerCompetitor races at that moment.
                    var pos = (short) (newHeat.NumberOfCompetitors == 0
                        ? 0
                        : newHeat.Qualifications.Max(x => x.Position) + 1);
                    newHeat.AddQualification(new Qualification(comp, pos, string.Empty, Enumerable.Empty<string>(),
                        Enumerable.Empty<string>(), false, false, false));
                }
            }
        }

        /// <summary>
        /// Builds a slot-to-competitor map in which the first template heat is filled in
        /// registration order, and every other slot number from 1 to the competitor count gets
        /// whoever is left.
        /// </summary>
        private IDictionary<int, EventCompetitor> MapFirstHeatCompetitors(IList<EventCompetitor> competitors,
            Template template)
        {
            var inRace = new Dictionary<int, EventCompetitor>();
            var inRegistrationOrder = competitors
                .Where(x => (x.RegistrationOrder != null) && (x.RegistrationOrder > 0))
                .OrderBy(x => x.RegistrationOrder)
                .ToList();

            // Only competitors with a positive registration order are placed here; if there are
            // fewer of them than first-heat slots, the remaining first-heat slots are filled in
            // the second loop.
            foreach (var position in template.Heats.First())
            {
                if (inRegistrationOrder.Count == 0)
                    break;
                inRace[position] = inRegistrationOrder[0];
                inRegistrationOrder.RemoveAt(0);
            }

            // Example: 5 competitors, A registered 1st and B 2nd, first heat slots 3,1,4: slot 3
            // gets A, slot 1 gets B, and slots 2, 4 and 5 go to the other three.
            var thisRange = Enumerable.Range(1, competitors.Count).Except(inRace.Keys);
            // Registered competitors left over come first, then those never placed, so
            // registration order still counts beyond the first heat.
            var entries = inRegistrationOrder.Concat(competitors.Except(inRace.Values).Except(inRegistrationOrder)).ToList();
            foreach (var position in thisRange)
            {
                if (entries.Count == 0)
                    break;
                inRace[position] = entries[0];
                entries.RemoveAt(0);
            }

            return inRace;
        }

        /// <summary>
        /// Rebuilds heat sessions alone, without practice, merge or finals.
        /// </summary>
        public IEnumerable<Session> UpdateHeats(Event evt, List<NewRaceInfo> newRaces)
        {
            return CreateHeats(evt, newRaces).ToList();
        }

        /// <summary>
        /// Order matters: heats are built before the merge, which qualifies from them, and before
        /// the finals, which take the heats and the merge.
        /// </summary>
        public (IEnumerable<Session> Sessions, Merge Merge) CreateSessions(Event @event, List<NewRaceInfo> heats, Merge existingMerge)
        {
            var practice = CreatePracticeSessions(@event, heats);
            var qualData = CreateHeats(@event, heats).ToList();
            // An existing merge is passed in so that its object is updated rather than replaced.
            var merge = _createMerge ? CreateMerge(@event, qualData, existingMerge) : null;
            var finals = CreateFinals(@event, qualData, merge);

            return (practice.Concat(qualData).Concat(finals), merge);
        }

        /// <summary>
        /// Overwrites every configured field on the merge, ties it to this event only and adds each
        /// generated heat as a qualifying session; it only runs once WithMerge has supplied the
        /// tiebreak list.
        /// </summary>
        private Merge CreateMerge(Event @event, List<Session> generatedHeats, Merge existingMerge)
        {
            var merge = (existingMerge ?? new Merge());
            merge.Events = new HashSet<Event>(new[] { @event });
            merge.Name = _groupName + " Heat Points";
            merge.MergeType = _mergeType;
            merge.Status = ObriNo.Core.Enums.MergeStatus.NoResult;
            merge.MergeOption = _mergeOpt;
            merge.SessionsToCount = _mergeScoresToCount;
            merge.MergeOn = _mergeGrp;
            merge.SplitResultsBySubClass = false;
            merge.SplitResultsByClass = _mergeSplitByClass;
            merge.GridKey = MergeGridKey;
            // Tiebreaks fill the merge's three slots in list order; entries past the third are
            // ignored.
            if (_mergeTiebreaks.Count > 0)
                merge.MergeTiebreak = new MergeTiebreak()
                {
                    Tiebreak = _mergeTiebreaks[0].Item1,
                    ApplyTo = _mergeTiebreaks[0].Item2
                };
            if (_mergeTiebreaks.Count > 1)
                merge.MergeTiebreak2 = new MergeTiebreak()
                {
                    Tiebreak = _mergeTiebreaks[1].Item1,
                    ApplyTo = _mergeTiebreaks[1].Item2
                };
            if (_mergeTiebreaks.Count > 2)
                merge.MergeTiebreak3 = new MergeTiebreak()
                {
                    Tiebreak = _mergeTiebreaks[2].Item1,
                    ApplyTo = _mergeTiebreaks[2].Item2
                };

            foreach (var h in generatedHeats)
                merge.AddQualifyingSession(h);

            return merge;
        }

        /// <summary>
        /// PracticeGroups selects the layout by exact string match; any value not matched here
        /// yields an empty list.
        /// </summary>
        private IEnumerable<Session> CreatePracticeSessions(Event @event, List<NewRaceInfo> heats)
        {
            var sessions = new List<Session>();
            // Numbering continues one past the event's highest existing session number, or starts
            // at 1 for an event with no sessions.
            var sessionNumber = @event.Sessions.Any()
                ? (((@event.Sessions)).Max(s => s.Number) + 1)
                : 1;

            if (PracticeGroups == "No Practice")
            {
                return Enumerable.Empty<Session>();
            }

            // The competitors given through WithCompetitors take priority, and the event's
            // competitors in the configured groups are used only when that list is missing or
            // empty.
            var competitors = _competitors != null && _competitors.Count > 0 ? _competitors as IEnumerable<EventCompetitor> : @event.GetGroupCompetitors(_groups);

            if (PracticeGroups == "One Session")
            {
                // A single practice with every competitor, in the order of the competitor
                // sequence.
                var session = new SessionBuilder()
                    .WithNumber(sessionNumber++)
                    .WithName($"{_groupName} Practice")
                    .WithGridKey("p", 1, _keySuffix)
                    .WithType(PracticeSessionType)
                    .WithDuration(PracticeDuration)
                    .NumberOfResultsToPrint((short) NumberOfPracticeResults)
                    .NumberOfGridsToPrint((short)NumberOfPracticeGrids)
                    .NumberOfCompetitorResultsToPrint((short) NumberOfPracticeCompetitorResults)
                    .ExpectAllInGroup();
                session.WithExistingSession(FindExistingSession(@event, session.GridKey));

                int cpos = 0;
                foreach (var comp in competitors)
                    session.WithCompetitor(cpos++, comp);

                session.WithGroups(_groups);
                sessions.Add(session.Build(@event));
            }
            else if(PracticeGroups=="Two Sessions")
            {
                // After shuffling, competitors at even indexes go to practice 1 and odd indexes to
                // practice 2, and each half is then ordered by number using NumberComparer.
                var randomizedCompetitors = competitors.ToList();
                randomizedCompetitors.Shuffle();
                for (int i = 0; i < 2; i++)
                {
                    var session = new SessionBuilder()
                        .WithNumber(sessionNumber++)
                        .WithName($"{_groupName} {i + 1} practice")
                        .WithGridKey("p", i + 1, _keySuffix)
                        .WithType(PracticeSessionType)
                        .WithDuration(PracticeDuration)
                        .NumberOfResultsToPrint((short) NumberOfPracticeResults)
                        .NumberOfGridsToPrint((short)NumberOfPracticeGrids)
                        .NumberOfCompetitorResultsToPrint((short) NumberOfPracticeCompetitorResults);
                    session.WithExistingSession(FindExistingSession(@event, session.GridKey));

                    int cpos = 0;
                    foreach (var comp in Enumerable.Range(0, randomizedCompetitors.Count).Where(x => x % 2 == i).Select(x => randomizedCompetitors[x]).ToList().OrderBy(x => x.Number, new NumberComparer()))
                        session.WithCompetitor(cpos++, comp);

                    sessions.Add(session.Build(@event));
                }
            }
                else if (PracticeGroups == "Odds / Evens")
                {
                for (int i = 0; i < 2; i++)
                {
                    var session = new SessionBuilder()
                        .WithNumber(sessionNumber++)
                        .WithName($"{_groupName} {(i % 2 == 0 ? "EVEN" : "ODD")} practice")
                        .WithGridKey("p", i + 1, _keySuffix)
                        .WithType(PracticeSessionType)
                        .WithDuration(PracticeDuration)
                        .NumberOfResultsToPrint((short) NumberOfPracticeResults)
                        .NumberOfGridsToPrint((short)NumberOfPracticeGrids)
                        .NumberOfCompetitorResultsToPrint((short) NumberOfPracticeCompetitorResults);
                    session.WithExistingSession(FindExistingSession(@event, session.GridKey));

                    int cpos = 0;
                    // The first pass (i = 0) is the EVEN session using GetEvenCompetitors, the
                    // second the ODD session using GetOddCompetitors.
                    var unorderedList =
                        (i % 2 == 0 ? @event.GetEvenCompetitors(_groups) : @event.GetOddCompetitors(_groups))
                        .ToList();
                    foreach (var comp in unorderedList.OrderBy(x => x.Number, new NumberComparer()))
                        session.WithCompetitor(cpos++, comp);

                    sessions.Add(session.Build(@event));
                }
            }
            else if (PracticeGroups == "Before first heat(s)")
            {
                // One practice is built per heat, in heat order, holding that heat's competitors;
                // building stops once every event competitor has been placed in some practice.
                var competitorsList = @event.GetEventCompetitors(_groups).ToList();
                var pNum = 1;
                foreach (var heat in heats)
                {
                    if (competitorsList.Count == 0)
                        break;

                    var session = new SessionBuilder()
                        .WithNumber(sessionNumber++)
                        .WithName($"{_groupName} practice {pNum}".Trim())
                        .WithGridKey("p", pNum, _keySuffix)
                        .WithType(PracticeSessionType)
                        .WithDuration(PracticeDuration)
                        .NumberOfResultsToPrint((short) NumberOfPracticeResults)
                        .NumberOfGridsToPrint((short)NumberOfPracticeGrids)
                        .NumberOfCompetitorResultsToPrint((short) NumberOfPracticeCompetitorResults);
                    session.WithExistingSession(FindExistingSession(@event, session.GridKey));

                    int cpos = 0;
                    // Removing each competitor from the remaining list is what lets the check
                    // above end the loop early.
                    foreach (var comp in heat.Qualifications.Select(q => q.RaceCompetitor.EventCompetitor))
                    {
                        competitorsList.Remove(comp);
                        session.WithCompetitor(cpos++, comp);
                    }

                    sessions.Add(session.Build(@event));

                    pNum++;
                }
            }
            // no (and then all others)
            return sessions;
        }

        /// <summary>
        /// A rebuild reuses the event's session whose grid key matches, so keys must stay the same
        /// between builds for sessions to be updated instead of duplicated.
        /// </summary>
        private Session FindExistingSession(Event evt, string gridKey)
        {
            return evt.FindSessionsForGridKey(gridKey);
        }

        /// <summary>
        /// One session per heat, named after the race, keyed "h" plus the heat's running number,
        /// with each competitor placed at its qualification position.
        /// </summary>
        private IEnumerable<Session> CreateHeats(Event @event, IEnumerable<NewRaceInfo> heats)
        {
            var sessionNumber = @event.Sessions.Any()
                ? (@event.Sessions.Max(s => s.Number) + 1)
                : 1;

            var sessions = new List<Session>();
            var heatNum = 1;
            foreach (var heat in heats)
            {
                var session = new SessionBuilder()
                    .WithNumber(sessionNumber++)
                    .WithName(heat.RaceName)
                    .WithGridKey("h", heatNum++, _keySuffix)
                    .WithType(HeatSessionType)
                    .WithDuration(HeatDuration)
                    .WithHeatPoints(HeatGridPoints, SplitGrid)
                    .WithChampPoints(HeatChampPoints, SplitGrid)
                    .NumberOfResultsToPrint((short) NumberOfHeatResults)
                    .NumberOfGridsToPrint((short)NumberOfHeatGrids)
                    .NumberOfCompetitorResultsToPrint((short) NumberOfHeatCompetitorResults)
                    .SetGridChanged();
                // A champ round is set only when both heat champ points and HeatChampRound are
                // present.
                if (HeatChampPoints != null && HeatChampPoints.Any())
                {
                    if (HeatChampRound != null)
                    {
                        session.WithChampRound((short) HeatChampRound);
                    }
                }

                if (SplitGrid)
                {
                    session.SplitGridByClass();
                }

                session.WithExistingSession(FindExistingSession(@event, session.GridKey));
                foreach (var qualification in heat.Qualifications)
                    session.WithCompetitor(qualification.Position, qualification.Competitor);

                var generatedSession = session.Build(@event);

                sessions.Add(generatedSession);
            }

            return sessions;
        }

        /// <summary>
        /// Finals are built from the last added to the first, one session per group when
        /// SplitFinals is set, and each final receives the final built just before it for the same
        /// class as its repechage.
        /// </summary>
        private IEnumerable<Session> CreateFinals(Event @event, IEnumerable<Session> heats, Merge merge)
        {
            if (Finals.Count == 0)
                return Enumerable.Empty<Session>();

            var sessions = new List<Session>();
            var sessionNumber = @event.Sessions.Any()
                ? (@event.Sessions.Max(s => s.Number) + 1)
                : 1;
            var repMerges = new Dictionary<string, Session>();

            // With SplitFinals every group gets its own copy of each final, named after its race
            // class and keyed by the class code.
            var numberOfGroups = SplitFinals ? _groups.Count : 1;
            var numberOfFinals = Finals.Count;

            // With one final the name has no code ("X Final"); with several, the code is inserted
            // ("X B Final").
            string codePrefix(int numOfFinals, string code)
            {
                if (numOfFinals <= 1)
                    return "";
                return " " + code;
            }

            // With 3 finals the letters are C, B, A, so after reversal the last final added gets C
            // and the first gets A.
            var letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ"
                .Take(numberOfFinals)
                .Reverse()
                .ToList();

            var finals = Finals.ToArray().Reverse();
            var letterIndex = 0;
            foreach (var final in finals)
            {
                SessionBuilder session;
                // A blank FinalCode falls back to the letter; a given code is used for both the
                // name and the grid key.
                var code = string.IsNullOrWhiteSpace(final.FinalCode) ? letters[letterIndex].ToString() : final.FinalCode;

                for (var groupIndex = 0; groupIndex < numberOfGroups; groupIndex++)
                {
                    session = new SessionBuilder()
                        .WithNumber(sessionNumber++)
                        .WithName($"{(SplitFinals ? _groups[groupIndex].RaceClass.Name : _groupName)}{codePrefix(numberOfFinals, code)} Final")
                        .WithGridKey(code, 1,
                            SplitFinals ? _groups[groupIndex].RaceClass.Code : _keySuffix)
                        .WithType(FinalSessionType)
                        .WithDuration(FinalDuration)
                        .WithNumberOfQualifiers((short) final.NumberOfAutoQualifiers)
                        .WithChampPoints(final.ChampPoints, SplitGrid)
                        .WithTiebreak(GridTiebreak)
                        .WithGridType(FinalGridType)
                        .NumberOfResultsToPrint((short) NumberOfFinalResults)
                        .NumberOfGridsToPrint((short)NumberOfFinalGrids)
                        .NumberOfCompetitorResultsToPrint((short) NumberOfFinalCompetitorResults);

                    if (FinalGridType?.Id == 5 && merge != null) /* Endurance/Points Race (Merge as Grid) */
                        session.WithMerge(merge);

                    if (SplitGrid)
                    {
                        session.SplitGridByClass();
                    }

                    if (SplitFinals)
                    {
                        session.WithGroupFilter(new[] { _groups[groupIndex] });
                    }

                    if (ChampRound != null)
                    {
                        session.WithChampRound((short) ChampRound);
                    }

                    // The previous final for the same class, or "All" when finals are not split,
                    // is attached with this final's NumberToPromote; the first final built gets
                    // none.
                    if (repMerges.TryGetValue(SplitFinals ? _groups[groupIndex].RaceClass.Code : "All", out var merge2))
                    {
                        session.WithRepechage(merge2, (short) final.NumberToPromote);
                    }

                    session.WithExistingSession(FindExistingSession(@event, session.GridKey));
                    // Heats are attached only when the grid type id is not 5, whether or not a
                    // merge exists.
                    if (FinalGridType?.Id != 5)
                        foreach (var heat in heats)
                            session.WithHeat(heat);

                    var generatedSession = session.Build(@event);

                    sessions.Add(generatedSession);
                    // Stored after building so that the next, higher final picks this one as its
                    // repechage source.
                    repMerges[SplitFinals ? _groups[groupIndex].RaceClass.Code : "All"] = generatedSession;
                }


                letterIndex++;
            }


            return sessions;
        }
    }
}
