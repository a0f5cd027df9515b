/*
 * Builds the defaults shown by the heat-grid setup screen for one event and a chosen set of
 * competitor groups. Execute loads the event, the groups and the import defaults. Where heats,
 * practices and finals already exist for those groups, it reads their values back; otherwise it
 * falls back to the default heat settings. ReverseEngineerGrid rebuilds the current heat grids and
 * slots in group competitors who are not yet on any race. It also fills in the point schemes, grid
 * tiebreaks and template folders. All reads go through the one read-only NHibernate session, which
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using CommandImplBase = ObriNoService.Command.CommandImplBase<
    ObriNoService.Contracts.Command.GetHeatGridSettingsArgs,
    ObriNoService.Contracts.Command.GetHeatGridSettingsArgs.Response
>;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Extensions;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using IReadOnlySession = RaceManagement.Core.Data.NHibernate.IReadOnlySession;
using RaceStatus = RaceManagement.Core.Model.RaceStatus;
using RaceManagement.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Tiebreaks;
using ImportDefaultInfo = ObriNoService.Contracts.Dto.Import.ImportDefaultInfo;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command that only reads data: it returns a populated settings response and saves nothing.
    /// </summary>
    public class GetHeatGridSettingsImpl : CommandImplBase
    {
        /// <summary>
        /// Session used for every query here; this command takes ownership of it and closes it in
        /// Dispose.
        /// </summary>
        private readonly IReadOnlySession _nhSession;

        public GetHeatGridSettingsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        /// <summary>
        /// The event comes back with its groups eagerly fetched. Groups, existing sessions and
        /// point schemes feed the response. An unknown event id throws rather than returning
        /// defaults.
        /// </summary>
        public override GetHeatGridSettingsArgs.Response Execute(GetHeatGridSettingsArgs args)
        {
            var evt = _nhSession.QueryOver<Event>()
                .Where(e => e.Id == args.EventId)
                .Fetch(e => e.Groups).Eager
                .SingleOrDefault();

            if (evt == null)
            {
                throw new ArgumentException($"Event {args.EventId} not found");
            }

            // Import defaults supply every value that no existing session overrides.
            ImportDefaultInfo settings = LoadDefaults();

            // Only groups whose ids appear in the request are loaded. An id that matches no group
            // simply drops out of the list.
            IList<CompetitorGroup> groups = _nhSession.QueryOver<CompetitorGroup>()
                .WhereRestrictionOn(g => g.Id).IsIn(args.Groups.Select(x => x.Id).ToArray())
                .List();

            // Joined names become the default group label. An existing heat's name can replace it
            // further down.
            string groupName = string.Join(" / ", groups.Select(g => g.Name));
            int numberOfCompetitors = evt.GetGroupCompetitors(groups).Count();
            // A threshold of 0 means there is no B-final split. The threshold then becomes the
            // competitor count, so the single-final branch below always applies.
            int bFinalThreshold = settings.HeatSettings.BFinalThreshold == 0 ? numberOfCompetitors : settings.HeatSettings.BFinalThreshold;
            // When everyone fits in one final, auto-qualifiers are set above the field size and no
            // one is promoted. For example, 18 entrants with a threshold of 20 give 28
            // auto-qualifiers and 0 to promote. With 25 entrants, the configured A-final and
            // B-promotion values are used.
            short defaultAutoQualifiers = (short)(numberOfCompetitors <= bFinalThreshold ? numberOfCompetitors + 10 : settings.HeatSettings.AFinalAutoQualifiers);
            short defaultToPromote = (short)(numberOfCompetitors <= bFinalThreshold ? 0 : settings.HeatSettings.NumberToPromoteFromB);
            var existingRaces = evt.FindSessionsForGroups(groups);
            // Any existing session for these groups switches the screen from creating races to
            // updating them.
            var canUpdateSessions = existingRaces.Any();

            int heatsPerDriver;
            // Counts how many heat entries each event competitor has across the existing heat
            // sessions. The result holds one count per competitor.
            List<int> numberOfHeatsFromExistingSessions = existingRaces
                .Where(s => s.SessionType.Id == SessionTypeEnum.Heat)
                .SelectMany(x => x.RaceCompetitors)
                .ToLookup(x => x.EventCompetitor, x => x)
                .Select(x => x.Count())
                .ToList();
            // With no heats yet, use the configured heats per driver, or 3 when that is unset or
            // 0.
            if (numberOfHeatsFromExistingSessions.Count == 0)
            {
                heatsPerDriver = settings.HeatSettings?.HeatsPerDriver ?? 0;
                if (heatsPerDriver == 0)
                {
                    heatsPerDriver = 3; // sensible default
                }
            }
            else
            {
                // If every competitor has the same number of heats, that number is kept. For
                // example, counts of [3,3,3] give 3. Uneven counts such as [3,2,3] fall back to 3.
                var first = numberOfHeatsFromExistingSessions.First();
                heatsPerDriver = numberOfHeatsFromExistingSessions.All(x => x == first) ? first : 3;
            }

            // The merge limit starts as the smaller of field size and threshold. It is then
            // narrowed to the largest existing heat, but only when that heat is non-empty and
            // smaller.
            int maxAtMerge = Math.Min(numberOfCompetitors, bFinalThreshold);
            if (existingRaces.Count > 0)
            {
                var largestHeat = existingRaces
                    .Where(s => s.SessionType.Id == SessionTypeEnum.Heat)
                    .Select(s => s.CompetitorCount)
                    .OrderByDescending(c => c)
                    .FirstOrDefault();
                if (largestHeat > 0 && largestHeat < maxAtMerge)
                {
                    maxAtMerge = largestHeat;
                }
            }

            string practiceSplitType = "One Session";
            string practiceDuration = settings.HeatSettings.PracticeDuration;

            // Practice sessions are recognised by a grid key starting with lowercase "p".
            var existingPractices = existingRaces
                .Where(s => s.GridKey != null && s.GridKey.StartsWith("p"))
                .ToList();

            var splitOrMixedSelection = "Mixed grids";
            if (canUpdateSessions)
            {
                // The practice layout is inferred from how many practices exist. Three or more
                // keep the "One Session" default set above.
                practiceSplitType = existingPractices.Count switch
                {
                    0 => "No Practice",
                    1 => "One Session",
                    2 => "Odds / Evens",
                    _ => practiceSplitType
                };

                if (existingPractices.Count == 1 || existingPractices.Count == 2)
                {
                    // With one or two practices, the first one's duration is shown. If that
                    // session has no duration, the value becomes null.
                    practiceDuration = existingPractices.First().Duration?.EditValue;
                }

                // "Split grids" is chosen if any existing heat splits its grid by class.
                splitOrMixedSelection = existingRaces.Any(x => x.SessionType.Id == SessionTypeEnum.Heat && x.SplitGridByClass) ? "Split grids" : "Mixed grids";
            }
            else
            {
                // For new races, one practice session is used when the group threshold is 0 or the
                // field is below it. Otherwise the configured multi-group default applies.
                practiceSplitType = settings.HeatSettings.GroupPracticeThreshold == 0 || numberOfCompetitors < settings.HeatSettings.GroupPracticeThreshold
                    ? "One Session"
                    : settings.HeatSettings.MultiGroupDefault;
            }

            string heatDuration = settings.HeatSettings.HeatDuration;
            List<PointsSchemeBase> heatPoints = new List<PointsSchemeBase>();
            List<PointsSchemeBase> heatChampPoints = new List<PointsSchemeBase>();
            // Heats are taken from the event's own session list when they share at least one group
            // with the request. Their points and duration then override the defaults.
            var existingHeatSessions = evt.Sessions.Where(s => s.SessionType.Id == SessionTypeEnum.Heat && s.Groups.Any(g => groups.Any(x => x.Id == g.Id))).ToList();
            var firstExistingHeat = existingHeatSessions.FirstOrDefault();
            if (firstExistingHeat != null)
            {
                heatPoints = firstExistingHeat.HeatPoints.Select(hp => hp.PointScheme).ToList();
                heatChampPoints = firstExistingHeat.ChampPoints.Select(hp => hp.PointScheme).ToList();
                heatDuration = firstExistingHeat.Duration?.EditValue ?? heatDuration;

                // A name such as "Cadet / Junior Heat 2" has "Heat" at index 15. The label becomes
                // "Cadet / Junior", dropping the one character before "Heat". An index of 0 or 1
                // leaves the group label unchanged.
                var heatNameIx = firstExistingHeat.Name.LastIndexOf("Heat");
                if (heatNameIx > 1)
                {
                    groupName = firstExistingHeat.Name.Substring(0, heatNameIx - 1);
                }
            }
            else
            {
                // Without an existing heat, the configured point scheme ids are resolved to scheme
                // entities. Only ids that match a stored scheme are kept.
                if (settings.HeatSettings?.HeatGridPoints?.Any() == true)
                {
                    heatPoints.AddRange(_nhSession.Query<PointsSchemeBase>().Where(p => settings.HeatSettings.HeatGridPoints.Contains(p.Id)).ToList());
                }
                if (settings.HeatSettings?.HeatChampPoints?.Any() == true)
                {
                    heatChampPoints.AddRange(_nhSession.Query<PointsSchemeBase>().Where(p => settings.HeatSettings.HeatChampPoints.Contains(p.Id)).ToList());
                }
            }

            short? heatChampRound = null;
            // Keeps the smallest non-null championship round across the matching heats. For
            // example, rounds null, 4, 2 give 2, and all-null stays null.
            heatChampRound = existingHeatSessions.Aggregate(heatChampRound, 
                (cr, h) => h.ChampRound != null && (cr == null || cr > (int)h.ChampRound) ? h.ChampRound : cr);
            var existingFinals = evt.Sessions.Where(s => s.SessionType.Id == SessionTypeEnum.Final && s.Groups.Any(g => groups.Any(x => x.Id == g.Id))).ToList();
            // The A final is the first matching final whose grid key starts with lowercase "a".
            // Its qualifying merge seeds the merge settings.
            var firstFinalAGroup = existingFinals.FirstOrDefault(f => f.GridKey != null && f.GridKey.StartsWith("a"));
            
            int gridStyle = settings.HeatSettings.FinalsGridType;
            int tieBreak = settings.HeatSettings.FinalsGridTiebreak;
            string finalDuration = settings.HeatSettings.FinalDuration;
            short? finalChampRound = null;
            // The last matching final in the event's session order supplies grid type, tiebreak,
            // duration and round. Each null field keeps the configured default, except the round,
            // which stays null.
            var lastFinal = evt.Sessions.LastOrDefault(s => s.SessionType.Id == SessionTypeEnum.Final && s.Groups.Any(g => groups.Any(x => x.Id == g.Id)));
            if (lastFinal != null)
            {
                gridStyle = lastFinal.GridType?.Id ?? gridStyle;
                tieBreak = lastFinal.GridTiebreak?.Id ?? tieBreak;
                finalDuration = lastFinal.Duration?.EditValue ?? finalDuration;
                finalChampRound = lastFinal.ChampRound;
            }

            string createRaceText = canUpdateSessions ? "Update Grids" : "Create Races";
            // The rebuilt heats become the response grid. The update flag shown to the user comes
            // from here, not from whether sessions exist.
            var (canUpdate, newRaces, hasExistingNovices) = ReverseEngineerGrid(evt, groups, existingRaces, heatsPerDriver, splitOrMixedSelection == "Split grids");

            // Get merge settings from the existing A final's qualifying merges (not from HeatSettings which has global defaults)
            var mergeFromFinal = firstFinalAGroup?.QualifyingMerges?.FirstOrDefault();
            // Starts from a default object, so it stays at defaults when neither a final's merge
            // nor configured merge settings exist.
            RandomHeatGridMergeSettings mergeSettings = new RandomHeatGridMergeSettings();
            if (mergeFromFinal != null)
            {
                // Use actual merge settings from the existing session
                mergeSettings = BuildMergeSettings(mergeFromFinal);
            }
            else if (settings.HeatSettings?.MergeSettings != null)
            {
                // Fall back to settings defaults only if no existing merge
                var mergeSettingsFromHeatSettings = settings.HeatSettings.MergeSettings;
                mergeSettings.MergeTypeId = mergeSettingsFromHeatSettings.MergeTypeId;
                mergeSettings.MergeOption = mergeSettingsFromHeatSettings.MergeOption;
                // A missing configured tiebreak becomes id 0, and its application becomes Both.
                mergeSettings.MergeTiebreak1Id = mergeSettingsFromHeatSettings.MergeTiebreak?.TiebreakId ?? 0;
                mergeSettings.MergeApplication1 = mergeSettingsFromHeatSettings.MergeTiebreak?.ApplyTo ?? MergeTiebreakApplication.Both;
                mergeSettings.MergeTiebreak2Id = mergeSettingsFromHeatSettings.MergeTiebreak2?.TiebreakId ?? 0;
                mergeSettings.MergeApplication2 = mergeSettingsFromHeatSettings.MergeTiebreak2?.ApplyTo ?? MergeTiebreakApplication.Both;
                mergeSettings.MergeTiebreak3Id = mergeSettingsFromHeatSettings.MergeTiebreak3?.TiebreakId ?? 0;
                mergeSettings.MergeApplication3 = mergeSettingsFromHeatSettings.MergeTiebreak3?.ApplyTo ?? MergeTiebreakApplication.Both;
                mergeSettings.ScoresToCount = mergeSettingsFromHeatSettings.SessionsToCount;
            }

            // Reading the template folders also creates the root folder as a side effect.
            var gridTemplates = FindGridTemplates();

            GetHeatGridSettingsArgs.Response result = new GetHeatGridSettingsArgs.Response()
            {
                Settings = new RandomHeatGridSettings()
                {
                    CreateFinals = !existingRaces.Any() || existingRaces.Any(x => x.SessionType.Id == SessionTypeEnum.Final),
                    NumberOfCompetitors = numberOfCompetitors,
                    HeatsPerDriver = heatsPerDriver,
                    LateEntriesOnBackOfGrid = evt.Promoter.LateEntriesOnBackOfGrid,
                    GroupName = groupName,
                    MaxOnGrid = maxAtMerge,
                    SplitOrMixedSelection = splitOrMixedSelection,
                    CanUpdateSessions = canUpdate,
                    RoundNumber = finalChampRound,
                    PracticeType = practiceSplitType,
                    PracticeDuration = practiceDuration,
                    HeatGridPoints = heatPoints.Select(ps => ps.Id).ToArray(),
                    HeatChampPoints = heatChampPoints.Select(ps => ps.Id).ToArray(),
                    HeatChampRound = heatChampRound,
                    HeatDuration = heatDuration,
                    FinalDuration = finalDuration,
                    GridType = gridStyle,
                    Tiebreak = tieBreak,
                    CreateRacesText = createRaceText,
                    PointSchemes = _nhSession.QueryOver<PointsSchemeBase>().Where(x => x.Deleted == false).List().Select(x => x.ToPointSchemeInfo()).ToArray(),
                    PracticeTypes = new[] { "No Practice", "One Session", "Odds / Evens", "Before first heat(s)" },
                    GridTiebreaks = _nhSession.QueryOver<GridTiebreakBase>().List().Select(x => x.ToGridTiebreakInfo()).ToArray(),
                    MergeSettings = mergeSettings,
                    FinalsSettings = BuildFinalsSettings(existingFinals, numberOfCompetitors, bFinalThreshold, defaultAutoQualifiers, defaultToPromote),
                },
                Grid = newRaces.Select(nr => nr.ToSessionGridInfo(evt.Promoter)).ToArray(),
                GridTemplates = gridTemplates,
                SelectedGridTemplateDir = evt.GridTemplateDirectory
            };

            return Success(result);
        }

        /// <summary>
        /// The built-in "Standard" entry always comes first and points at the root folder. After it
        /// comes one entry per immediate subfolder, named after that folder.
        /// </summary>
        private GridTemplateInfo[] FindGridTemplates()
        {
            var templatesRootPath = PrivenexFolders.GetGridTemplatesDirectory();
            // A new install has no templates folder until one is stored, so it is made here.
            System.IO.Directory.CreateDirectory(templatesRootPath);
            var paths = System.IO.Directory.GetDirectories(templatesRootPath);
            var t = new[]
            {
                new GridTemplateInfo
                {
                    Name = "Standard",
                    Path = templatesRootPath
                }
            }.Concat(paths.Select(x => new GridTemplateInfo { Path = x, Name = new System.IO.DirectoryInfo(x).Name }));
            return t.ToArray();
        }

        /// <summary>
        /// Returns one row per final. With no existing finals, rows are synthesised from the
        /// threshold. Otherwise rows are read back from the stored finals and ordered by code.
        /// </summary>
        private RandomHeatGridFinal[] BuildFinalsSettings(List<Session> finals, int numberOfCompetitors, int bFinalThreshold, int defaultAutoQualifiers, int defaultToPromote)
        {
            if (finals.Count == 0)
            {
                // The number of finals is the field size divided by the threshold, rounded up. For
                // example, 45 entrants with a threshold of 20 give 3 finals, coded A, B and C.
                // Codes come from the alphabet string, so the count must stay at 26 or below.
                int finalsRequired = (int)Math.Ceiling(Convert.ToDouble(numberOfCompetitors) /
                                                       Convert.ToDouble(bFinalThreshold));
                // Every synthesised final gets the same auto-qualifiers. All but the last promote
                // the default number, and the last (lowest) final promotes 0.
                return Enumerable.Range(0, finalsRequired).Select(x => new {x, code = "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[x].ToString()})
                    .Select(x => new RandomHeatGridFinal()
                    {
                        FinalCode = x.code,
                        FinalName = x.code,
                        NumberOfAutoQualifiers = defaultAutoQualifiers,
                        NumberToPromote = x.x == (finalsRequired - 1) ? 0 : defaultToPromote,
                        ChampPoints = new int[0]
                    }).ToArray();
            }

            // cast back into view model
            var result = finals
                .OrderByDescending(x => x.ScheduledStartTime)
                .Select((f, ix) =>
                {
                    // A final without a grid key gets a letter by its position after sorting by
                    // start time, latest first. Otherwise the key's first character is uppercased,
                    // so "a1" becomes "A".
                    var gridKey = string.IsNullOrWhiteSpace(f.GridKey) ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[ix].ToString() : f.GridKey.Substring(0, 1).ToUpper();
                    // Null qualifier and promotion counts on the session read back as 0.
                    return new RandomHeatGridFinal()
                    {
                        FinalCode = gridKey,
                        FinalName = gridKey,
                        NumberOfAutoQualifiers = (int)f.AutomaticQualifiers.GetValueOrDefault(),
                        NumberToPromote = (int)f.NumberToQualify.GetValueOrDefault(),
                        ChampPoints = f.ChampPoints.Select(p => p.PointScheme.Id).ToArray(),
                    };
                }).OrderBy(x => x.FinalCode).ToArray(); 
            // The rows are sorted by final code so A comes first, whatever the start times.
            return result;
        }

        /// <summary>
        /// Copies a stored merge into the view model. Each of the three tiebreak slots is filled
        /// only when the merge has it, and otherwise keeps the model's defaults.
        /// </summary>
        private RandomHeatGridMergeSettings BuildMergeSettings(Merge existingMerge)
        {
            var settings = new RandomHeatGridMergeSettings()
            {
                MergeTypeId = existingMerge.MergeType.Id,
                MergeOption = existingMerge.MergeOption,
                ScoresToCount = existingMerge.SessionsToCount,
                SplitByClass = existingMerge.SplitResultsByClass
            };
            if (existingMerge.MergeTiebreak != null)
            {
                settings.MergeTiebreak1Id = existingMerge.MergeTiebreak.Tiebreak.Id;
                settings.MergeApplication1 = existingMerge.MergeTiebreak.ApplyTo;
            }
            if (existingMerge.MergeTiebreak2 != null)
            {
                settings.MergeTiebreak2Id = existingMerge.MergeTiebreak2.Tiebreak.Id;
                settings.MergeApplication2 = existingMerge.MergeTiebreak2.ApplyTo;
            }

            if (existingMerge.MergeTiebreak3 != null)
            {
                settings.MergeTiebreak3Id = existingMerge.MergeTiebreak3.Tiebreak.Id;
                settings.MergeApplication3 = existingMerge.MergeTiebreak3.ApplyTo;
            }
            return settings;
        }

        private ImportDefaultInfo LoadDefaults()
        {
            return Queries.ImportDefaultsQueries.LoadImportDefaults(_nhSession);
        }

        /// <summary>
        /// The session is closed before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Turns the existing heats back into editable grids. Competitors in the groups who are on
        /// no race yet are slotted into those grids. The method also reports whether any such
        /// competitors were found and whether the grids may still be changed.
        /// </summary>
        private (bool canUpdate, List<NewRaceInfo> races, bool hasExistingNovices) ReverseEngineerGrid(Event evt, IEnumerable<CompetitorGroup> groups, IEnumerable<Session> existingRaces,
            int heatsPerDriver, bool splitClasses)
        {
            // Updating is allowed only while every non-practice session is NotStarted. It is also
            // allowed when there are no such sessions.
            bool canUpdate = existingRaces.Where(x => x.SessionType.Id != SessionTypeEnum.Practice).All(x => x.Status == RaceStatus.NotStarted);

            // Each heat is rebuilt from its active competitors in grid-position order. Each starts
            // with the session's stored competitor count.
            List<NewRaceInfo> existingHeats = existingRaces
                .Where(s => s.SessionType.Id == SessionTypeEnum.Heat)
                .Select(s =>
                {
                    NewRaceInfo settings = new NewRaceInfo(s, s.CompetitorCount);
                    foreach (var competitor in s.ActiveRaceCompetitors.OrderBy(x => x.GridPosition))
                    {
                        settings.AddQualification(new Qualification(competitor));
                    }

                    return settings;
                }).ToList();
            
            var competitorsOnRaces = existingRaces
                .SelectMany(x => x.ActiveRaceCompetitors)
                .ToLookup(x => x.EventCompetitor, x => x);

            // Anyone in the groups who has no active entry on any existing race counts as a new
            // entry.
            var competitors = evt.GetGroupCompetitors(groups).Except(competitorsOnRaces.Select(x => x.Key)).ToList();
            var hasExistingNovices = competitors.Any();
            var nonNovices = competitors.Where(x => !x.IsNovice);
            var novices = competitors.Where(x => x.IsNovice);
            var ignoreClasses = !splitClasses;

            // place non-novices first
            foreach (var c in nonNovices)
            {
                // Each new competitor goes into the heatsPerDriver heats with the lowest
                // competitor count. The sort is stable, so heats with equal counts keep their list
                // order.
                var toReplace = existingHeats.OrderBy(x => x.NumberOfCompetitors).Take(heatsPerDriver).ToList();
                foreach (var r in toReplace)
                {
                    bool inserted = false;
                    bool allocatedNoviceInOwnClass = false;
                    // Mixed grids: the competitor is inserted at the first novice's position,
                    // ahead of all novices. Split grids: other classes are skipped until the
                    // competitor's own class appears. If that first same-class entry is a novice,
                    // the competitor takes its place. Otherwise the flag is set and the competitor
                    // is inserted before the next entry of another class or the next novice, which
                    // is the end of the class's experienced block.
                    for (int ix = 0; ix < r.NumberOfCompetitors; ix++)
                    {
                        if (!ignoreClasses && !allocatedNoviceInOwnClass)
                        {
                            if (r.Qualifications[ix].RaceCompetitor.EventCompetitor.RaceClass == c.RaceClass)
                            {
                                if (r.Qualifications[ix].RaceCompetitor.EventCompetitor.IsNovice)
                                {
                                    r.InsertQualification(new Qualification(c, r.Qualifications[ix].Position, string.Empty,
                                        Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                                        false, false, false));
                                    inserted = true;
                                    break;
                                }

                                allocatedNoviceInOwnClass = true;
                            }
                            
                        }
                        else if ((ignoreClasses && r.Qualifications[ix].RaceCompetitor.EventCompetitor.IsNovice) || 
                                 (!ignoreClasses && (r.Qualifications[ix].RaceCompetitor.EventCompetitor.RaceClass != c.RaceClass
                                                     || r.Qualifications[ix].RaceCompetitor.EventCompetitor.IsNovice)))
                        {
                            r.InsertQualification(new Qualification(c, r.Qualifications[ix].Position, string.Empty,
                                Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                                false, false, false));
                            inserted = true;
                            break;
                        }
                    }

                    // No suitable slot was found, so the competitor is appended one position after
                    // the highest existing position. An empty grid starts at 0.
                    if (!inserted)
                    {
                        r.AddQualification(new Qualification(c, r.Qualifications.Count == 0 ? (short)0 : (short)(r.Qualifications.Max(x => x.Position) + 1), string.Empty,
                            Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                            false, false, false));
                    }
                }
            }

            // merge novices after
            foreach (var novice in novices)
            {
                // Novices are placed after all experienced drivers, using the same lowest-count
                // heat choice.
                var recipients = existingHeats.OrderBy(x => x.NumberOfCompetitors).Take(heatsPerDriver).ToList();
                foreach (var r in recipients)
                {
                    bool placed = false;
                    if (ignoreClasses)
                    {
                        // add at the end regardless of class, as classes are mixed
                        r.AddQualification(new Qualification(novice, r.Qualifications.Count == 0 ? (short)0 : (short)(r.Qualifications.Max(x => x.Position) + 1), string.Empty,
                            Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                            false, false, false));
                    }
                    else
                    {
                        // put at the end of the novice's class
                        for (int ix = r.NumberOfCompetitors - 1;  ix >= 0; ix--)
                        {
                            // Scanning backwards finds the last entry of the novice's class. The
                            // novice goes one position after it, at the tail of that class.
                            if (r.Qualifications[ix].Competitor.RaceClass == novice.RaceClass)
                            {
                                r.InsertQualification(new Qualification(novice, (short)(r.Qualifications[ix].Position + 1), string.Empty,
                                    Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                                    false, false, false));
                                placed = true;
                                break;
                            }
                        }

                        // If the heat holds no one of the novice's class, the novice is appended
                        // after the highest position.
                        if (!placed)
                        {
                            r.AddQualification(new Qualification(novice, r.Qualifications.Count == 0 ? (short)0 : (short)(r.Qualifications.Max(x => x.Position) + 1), string.Empty,
                                Enumerable.Empty<string>(), Enumerable.Empty<string>(),
                                false, false, false));
                        }
                    }
                }
            }

            // The heat list returned is the same list that was modified above, with new entries
            // included.
            return (canUpdate, existingHeats, hasExistingNovices);
        }
    }
}
