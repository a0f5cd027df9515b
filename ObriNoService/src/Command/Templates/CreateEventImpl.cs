/*
 * Builds and saves a new race event from a template, optionally filled from a cached booking
 * import, inside one NHibernate transaction. Execute resolves the promoter, maps each race class
 * to a championship (a real one or a newly saved dummy), and feeds track, dates, competitor
 * groups, result publishing and competitors into an EventBuilder. Imported competitors are split
 * into template groups by GetClassGroupMap and matched to existing championship competitors by id
 * or by MatchName. After the event is saved, sessions are generated from the template and the
 * transaction is committed. Only then is an EventAdded message sent with the new event and session
 * ids.
 */
using ObriNo.Core;
using ObriNoService.Builders;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Integrations.Import;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command.Templates
{
    /// <summary>
    /// Command handler that owns the NHibernate session it is given and disposes it in Dispose, so
    /// one instance serves a single Execute.
    /// </summary>
    public class CreateEventImpl : CommandImplBase<CreateEventArgs, CreateEventArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly IImportClient _importClient;
        private readonly ITimingSettings _timingSettings;
        private readonly NHibernate.ISession _nhSession;

        public CreateEventImpl(NHibernate.ISession nhSession, IMessenger messenger, IImportClient importClient, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _importClient = importClient;
            _timingSettings = timingSettings;
        }

        /// <summary>
        /// Runs every database step in one transaction, so an exception thrown before the commit
        /// leaves nothing saved and sends no message. The event id, date and sessions are copied
        /// out before the transaction scope closes, so the notification can be sent after it.
        /// </summary>
        public override CreateEventArgs.Response Execute(CreateEventArgs args)
        {
            int sourceEventId;
            DateTime sourceEventDate;
            var sessions = new List<Session>();
            var ta = args.TemplateArgs;

            using (var trans = _nhSession.BeginTransactionEx())
            {
                // With no promoter id, default promoters sort first and ties fall to the lowest
                // Id. If no promoter is marked default, the one with the lowest Id is still
                // picked, and the result is null only when there are no promoters at all.
                var promoter = ta.PromoterId == null ?
                     _nhSession.QueryOver<Promoter>()
                    .OrderBy(p => p.IsDefaultPromoter).Desc
                    .ThenBy(p => p.Id).Asc
                    .Take(1)
                    .SingleOrDefault()
                    : _nhSession.Get<Promoter>(ta.PromoterId.Value);

                if (promoter == null)
                    throw new Exception(ta.PromoterId == null ? "No default promoter found." : $"Promoter {ta.PromoterId} not found");

                // Maps race class id to its championship and the booking's external class id; the
                // tuple's second item stays null on the template path.
                var classChampMap = new Dictionary<int, (Championship, string)>();
                // Becomes true only when at least one real, chosen championship is used rather
                // than a dummy; it later decides whether the championship round reaches the
                // session builder.
                bool championshipManualSet = false;

                // Only the first class group of the booking is read here, and only when one of its
                // entries names a race class.
                if (args.BookedEvent != null && args.BookedEvent.ClassGroups.Any()
                    && args.BookedEvent.ClassGroups[0].ClassGrouping.Any(x => x.RaceClassId.HasValue))
                {
                    foreach (var tgd in args.BookedEvent.ClassGroups[0].ClassGrouping)
                    {
                        // The first entry for a race class wins; later entries for the same class
                        // are skipped.
                        if (tgd.RaceClassId != null && !classChampMap.ContainsKey(tgd.RaceClassId.Value))
                        {
                            if (tgd.ChampionshipId != null && tgd.ChampionshipId > 0)
                            {
                                // A championship id that does not resolve gives a null
                                // championship, which the championship loop below filters out.
                                classChampMap[tgd.RaceClassId.Value] = (_nhSession.Get<Championship>(tgd.ChampionshipId), tgd.ExternalId);
                                championshipManualSet = true;
                            }
                            else
                            {
                                // A null or non-positive championship id gets a dummy championship
                                // for the class, saved so it has an id before the event refers to
                                // it.
                                var dummyChamp = Championship.CreateDummy(_nhSession.Load<RaceClass>(tgd.RaceClassId));
                                _nhSession.Save(dummyChamp);
                                classChampMap[tgd.RaceClassId.Value] = (dummyChamp, tgd.ExternalId);
                            }
                        }
                    }
                }
                else
                {
                    var regCategories = new List<Championship>();
                    if (ta.ChampionshipIds != null && ta.ChampionshipIds.Any())
                    {
                        regCategories = _nhSession.Query<Championship>()
                            .Where(c => ta.ChampionshipIds.Contains(c.Id)).ToList();
                    }

                    // Template path: each class id that exists gets the chosen championship of the
                    // same race class, or else a new dummy; unknown class ids are skipped, and
                    // chosen championships whose class is not listed are ignored.
                    if (ta.RaceClassIds != null)
                    {
                        foreach (var clsId in ta.RaceClassIds)
                        {
                            var cls = _nhSession.Get<RaceClass>(clsId);
                            if (cls != null)
                            {
                                var foundChamp = regCategories.FirstOrDefault(c => c.RaceClass.Id == clsId);

                                if (foundChamp == null)
                                {
                                    foundChamp = Championship.CreateDummy(cls);
                                    _nhSession.Save(foundChamp);
                                }
                                else
                                {
                                    championshipManualSet = true;
                                }

                                classChampMap[clsId] = (foundChamp, (string)null);
                            }
                        }
                    }
                }

                var track = _nhSession.Get<Track>(ta.TrackId);
                if (track == null)
                {
                    throw new Exception($"Track {ta.TrackId} not found");
                }

                // Transponders need both the global setting and the template; a template value of
                // null counts as yes.
                var useTransponders = _timingSettings.UseTransponderMap && (ta.UseTransponderMap ?? true);

                // A booked event with no import id looks up import 0.
                var eventCfg = args.BookedEvent != null ? _importClient.GetCachedImport(args.BookedEvent.ImportId.GetValueOrDefault()) : null;

                // Name precedence: the explicit argument, then the import's event name, then the
                // template name, then an empty string.
                string eventName = string.IsNullOrWhiteSpace(args.EventName) ? ((eventCfg == null || string.IsNullOrWhiteSpace(eventCfg.EventName)) ? args.TemplateArgs.EventName ?? string.Empty : eventCfg.EventName) : args.EventName;

                if (args.TemplateArgs.ChampRound != null && args.TemplateArgs.ChampRound > 0)
                {
                    // For example "Summer Cup" with round 3 becomes "Summer Cup Round 3".
                    eventName = $"{eventName} Round {args.TemplateArgs.ChampRound.Value}";
                }

                // The import's event date, when present, supplies both the event date and the
                // start time, overriding the template's values.
                var evBuilder = new EventBuilder()
                    .WithType(ObriNo.Core.Enums.EventType.General)
                    .WithName(eventName)
                    .WithTrack(track)
                    .WithPromoter(promoter)
                    .WithDate((eventCfg?.EventDate ?? ta.EventDate).Date)
                    .WithStartTime(eventCfg?.EventDate ?? ta.StartTime)
                    .WithKartAssignment(ta.KartAssignmentType, ta.RetainKartAcrossSessions)
                    .WithAllocateKartNumbers(ta.AllocateKartNumbers);

                if (eventCfg != null)
                {
                    evBuilder.WithImportDate(DateTime.UtcNow);
                }

                if (ta.NumberDisplayMode != null)
                {
                    evBuilder.WithNumberDisplayMode(ta.NumberDisplayMode.Value);
                }

                if (eventCfg != null && eventCfg.IsTeamEvent)
                {
                    evBuilder.WithTeamCompetitors();
                }

                if (useTransponders)
                    evBuilder.WithTransponderMap();

                var templateGroupMap = new Dictionary<string, Dictionary<string, CompetitorGroup>>();

                // With template competitor groups, each championship is added with false and gets
                // its own copy of every group; without them it is added with true and no groups.
                foreach (var (champ, champExtId) in classChampMap.Values.Where(c => c.Item1 != null))
                {
                    if (ta.CompetitorGroups?.Length > 0)
                    {
                        evBuilder.WithChampionship(champ, false, champExtId, useTransponders);

                        foreach (var gr in ta.CompetitorGroups)
                        {
                            // IsDefault is set only when the template has exactly one group. With
                            // transponders on, UseTxMap is true unless the class is owner-driver,
                            // and an unknown owner-driver value also gives true.
                            var competitorGroup = new CompetitorGroup()
                            {
                                RaceClass = champ.RaceClass,
                                ShortCode = gr.Code,
                                Name = gr.Name,
                                ExternalClassId = champExtId,
                                IsDefault = ta.CompetitorGroups.Length < 2,
                                EventTemplateId = ta?.TemplateId,
                                EventTemplateName = ta?.TemplateName,
                                UseTxMap = useTransponders ? !champ.RaceClass.IsOwnerDriver ?? true : false
                            };

                            evBuilder.WithCompetitorGroup(competitorGroup);

                            // Groups are indexed by race class code and then group code, so
                            // imported competitors can later be placed in their class's group by
                            // code.
                            if (!templateGroupMap.TryGetValue(champ.RaceClass.Code, out var cgMap))
                            {
                                cgMap = new Dictionary<string, CompetitorGroup>();
                                templateGroupMap[champ.RaceClass.Code] = cgMap;
                            }
                            cgMap[gr.Code] = competitorGroup;
                        }
                    }
                    else
                    {
                        evBuilder.WithChampionship(champ, true, champExtId, useTransponders);
                    }
                }

                if (ta.PublishResults)
                {
                    if (ta.ChampRound.HasValue && ta.ChampRound > 0)
                    {
                        // A prefix "GP" with round 4 gives "GP-4"; with no prefix the code is just
                        // "4". Without a round no code is passed, and one is filled in after
                        // saving.
                        var eventCode = string.IsNullOrWhiteSpace(ta.ResultCodePrefix) ? ta.ChampRound.ToString() : $"{ta.ResultCodePrefix}-{ta.ChampRound}";
                        evBuilder.PublishResultsToWeb(ta.PublishResults, eventCode);
                    }
                    else
                    {
                        evBuilder.PublishResultsToWeb(ta.PublishResults);
                    }
                }

                // Set only when booking drivers are imported, and it suppresses the placeholder
                // drivers below.
                var gridCompetitorsPopulated = false;
                if (args.BookedEvent != null)
                {
                    // Indexes every booking class entry across all class groups by its Id;
                    // ToDictionary throws if two entries share an Id.
                    var groupedClassMap = args.BookedEvent.ClassGroups
                        .SelectMany(x => x.ClassGrouping)
                        .ToDictionary(x => x.Id, x => x);

                    if (eventCfg != null)
                    {
                        evBuilder.WithBookingEventId(eventCfg.ExternalEventId);
                        evBuilder.WithBookingEventUri(eventCfg.ImportUri);
                        evBuilder.WithBookingEventSource(eventCfg.EventSource);

                        // Display mode comes from the template if set, then TransponderNumber when
                        // transponders are used, then the promoter's default.
                        var numberDisplayMode = ta.NumberDisplayMode != null ? ta.NumberDisplayMode.Value : (useTransponders ? ObriNo.Core.Enums.NumberDisplayMode.TransponderNumber : promoter != null ? promoter.DriverNumberDisplayMode : ObriNo.Core.Enums.NumberDisplayMode.CompetitorNumber);
                        if (ta.ImportDrivers)
                        {
                            gridCompetitorsPopulated = true;
                            var pos = 1;

                            foreach (var importClass in eventCfg.ClassGroups.SelectMany(g => g.Classes))
                            {
                                // An import class with no matching booking entry falls back to the
                                // import's own race class and an empty sub class.
                                groupedClassMap.TryGetValue(importClass.Id, out var grpClass);

                                var cls = grpClass == null ? importClass.RaceClass : _nhSession.Get<RaceClass>(grpClass.RaceClassId);
                                var subClass = grpClass == null ? string.Empty : grpClass.SubClass;

                                Championship champ = null;
                                if (importClass != null)
                                {
                                    // A class without a mapped championship leaves champ null,
                                    // which turns off matching against existing championship
                                    // competitors.
                                    if (classChampMap.TryGetValue(cls.Id, out var r1))
                                    {
                                        champ = r1.Item1;
                                    }
                                }

                                // A class with no template groups gets an empty map, so its
                                // competitors end up with no group.
                                var compMap = templateGroupMap.TryGetValue(cls.Code, out var m) ? m : new Dictionary<string, CompetitorGroup>();
                                // Sets CompetitorGroupCode on each imported competitor of this
                                // class before they are added.
                                var competitors = GetClassGroupMap(importClass.Competitors, ta, champ);

                                foreach (var c in competitors)
                                {
                                    Competitor competitor = null;
                                    if (!string.IsNullOrWhiteSpace(c.ExternalId) && c.ExternalId != "0" && !string.IsNullOrWhiteSpace(c.ExternalId) && !c.IsCareOf && champ != null)
                                    {
                                        // Looks for an existing championship competitor whose
                                        // ExternalId equals the booking's CustomerId; care-of
                                        // bookings and an external id of "0" are never matched.
                                        competitor = champ.Competitors.FirstOrDefault(x => x.ExternalId == c.CustomerId);
                                    }

                                    if (competitor == null && c.ExternalId != "0" && !string.IsNullOrWhiteSpace(c.ExternalId) && !c.IsCareOf && champ != null)
                                    {
                                        // They might be cached anyway
                                        var name_matches = champ.Competitors.Where(x => MatchName(x.Name, c.Name));

                                        // Among name matches, a competitor not yet linked to any
                                        // external id is preferred.
                                        competitor = name_matches.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.ExternalId));
                                        if (competitor == null)
                                        {
                                            // See if we've matched names and they do have an external ID and don't match what's in this race
                                            competitor = name_matches.FirstOrDefault(x => !competitors.Any(y => y.CustomerId == x.ExternalId));
                                        }
                                        // A name-matched competitor adopts the booking's
                                        // identifiers, and its personal transponder is replaced
                                        // only when the booking supplies one.
                                        if (competitor != null)
                                        {
                                            competitor.ExternalId = c.CustomerId;
                                            competitor.GlobalPrivenexId = c.PrivenexId;
                                            competitor.ThirdPartyId = c.ThirdPartyId;
                                            if (c.TransponderNumber != null)
                                            {
                                                competitor.PersonalTransponder = c.TransponderNumber.Value;
                                            }
                                        }
                                    }

                                    var cg = !string.IsNullOrWhiteSpace(c.CompetitorGroupCode) && compMap.TryGetValue(c.CompetitorGroupCode, out var foundCG) ? foundCG : null;

                                    if (competitor == null)
                                    {
                                        // A blank booking number becomes the running position
                                        // counter, which starts at 1 and carries on across all
                                        // import classes. The exception is TransponderNumber mode
                                        // when transponders are off or karts are not retained,
                                        // where the blank number is kept. For example, two
                                        // unnumbered drivers in CompetitorNumber mode get "1" and
                                        // "2".
                                        evBuilder.WithCompetitor(
                                            !string.IsNullOrWhiteSpace(c.Number) || (numberDisplayMode == ObriNo.Core.Enums.NumberDisplayMode.TransponderNumber && (!useTransponders || numberDisplayMode != ObriNo.Core.Enums.NumberDisplayMode.TransponderNumber || !ta.RetainKartAcrossSessions)) ?
                                            c.Number : (pos++).ToString(), c.Name, 
                                            cls, false, subClass, 
                                            c.TransponderNumber, c.CustomerId, 
                                            cg, c.ResultsNickname, c.HideOnResults,
                                            c.PrivenexId, c.ThirdPartyId);
                                    }
                                    else
                                    {
                                        evBuilder.WithCompetitor(competitor, cg);
                                    }

                                    // Sign-on, like the per-entrant settings that follow, is
                                    // recorded against the class id and the booking's customer id.
                                    if (c.SignedOn)
                                    {
                                        evBuilder.IsSignedOn(cls.Id, c.CustomerId);
                                    }

                                    // Keyed by the customer id and carrying the booking's hash, as the re-sync
                                    // (FINDIMPCHNGS, REIMPEVTCOMPS) matches and compares entrants.
                                    evBuilder.WithEmailResults(cls.Id, c.CustomerId, c.EmailResults);
                                    evBuilder.WithPrintLaptimes(cls.Id, c.CustomerId, c.PrintLaptimes);
                                    evBuilder.WithLastBookingChanged(cls.Id, c.CustomerId, c.LastChanged);
                                    evBuilder.WithBookingHash(cls.Id, c.CustomerId, c.GetBookingHash());
                                }
                            }
                        }
                    }
                }

                // Placeholder drivers are made only when no import filled the grid and a class is
                // mapped. They all go
                // into the first mapped class, and ToList() forces the lazy Select to run. In
                // TransponderNumber display mode they get empty numbers.
                if(!gridCompetitorsPopulated && ta.NumberOfCompetitors > 0)
                {
                    evBuilder.WithAllCompetitorsSignedOn();
                    var champ = classChampMap.Select(x => x.Value).FirstOrDefault().Item1;
                    var numberDisplayMode = ta.NumberDisplayMode != null ? ta.NumberDisplayMode.Value : (useTransponders ? ObriNo.Core.Enums.NumberDisplayMode.TransponderNumber : promoter != null ? promoter.DriverNumberDisplayMode : ObriNo.Core.Enums.NumberDisplayMode.CompetitorNumber);
                    var prefix = ta.CompetitorPrefix ?? "Driver";
                    if (champ != null)
                    {
                        // Placeholder names include a trailing space, for example "Driver 3 ", and
                        // no transponder, customer id or group is given.
                        Enumerable.Range(1, ta.NumberOfCompetitors)
                            .Select(i =>
                            evBuilder.WithCompetitor(
                                numberDisplayMode == ObriNo.Core.Enums.NumberDisplayMode.TransponderNumber ? string.Empty : i.ToString(),
                                $"{prefix} {i} ",
                                champ.RaceClass,
                                false)).ToList();
                    }

                }
                var ev = evBuilder.Build();

                // Saving first gives the event its generated id, which the results code fallback
                // below relies on.
                _nhSession.Save(ev);

                if (ev.PublishResultsToWeb && string.IsNullOrWhiteSpace(ev.ResultsEventCode))
                {
                    // For example, an event saved with id 512 and no results code publishes under
                    // "512".
                    ev.ResultsEventCode = ev.Id.ToString();
                    _nhSession.Update(ev);
                }

                // Each competitor is saved or updated before the event competitor row that refers
                // to it.
                foreach (var ec in ev.EventCompetitors)
                {
                    _nhSession.SaveOrUpdate(ec.Competitor);
                    _nhSession.SaveOrUpdate(ec);
                }

                // With round 3 but only dummy championships, the round passed on is null.
                var circRound = championshipManualSet ? ta.ChampRound : null;

                short? champRound = circRound != null ? (short)circRound : null;

                new TemplatedSessionBuilder().Build(ta, promoter, ev, ev.Groups.ToList(), ev.EventCompetitors.ToList(), null, champRound, _nhSession);

                // The grid wizard is shown when the template asks for it or when no sessions were
                // built.
                ev.ShowGridGeneration = ta.ShowGridWizard || ev.Sessions.Any() == false;

                trans.Commit();
                sourceEventId = ev.Id;
                sourceEventDate = ev.Date;

                sessions.AddRange(ev.Sessions);
            }

            // Sent after the commit, so listeners only hear of events that were stored.
            _messenger.Send(new Contracts.Notification.EventAdded() { EventId = sourceEventId, EventDate = sourceEventDate, SessionIds = sessions.Select(s => s.Id).ToArray() });

            return Success(new CreateEventArgs.Response { NewEventId = sourceEventId });
        }

        /// <summary>
        /// Assigns a CompetitorGroupCode to each imported competitor and returns the same objects
        /// in their original order. The working copies hold the same objects, so codes set through
        /// them show through the returned list. With exactly one template group, everyone gets it
        /// whatever the assignment mode. With no groups, or no assignment mode, codes are left as
        /// they are.
        /// </summary>
        private IEnumerable<ImportEventCompetitor> GetClassGroupMap(IEnumerable<ImportEventCompetitor> competitors, EventTemplateArgs ta, Championship championship)
        {
            var importClass = competitors.ToList();
            var groupCodes = ta.CompetitorGroups?.Select(g => g.Code).ToList() ?? new List<string>();
            int groupCount = groupCodes.Count;
            if (groupCount == 1)
            {
                // Assign default to speed things up
                for (int i = 0; i < importClass.Count; i++)
                {
                    importClass[i].CompetitorGroupCode = groupCodes[0];
                }
                return importClass;
            }

            var sortedCompetitors = new List<ImportEventCompetitor>(importClass);

            // Maps a competitor number's parity to group index 0 or 1 for the two-group parity
            // modes.
            int GetGroupIndex(bool isOddNumber)
            {
                if (ta.GroupAssignment == CompetitorGroupAssignment.OddEven)
                {
                    // OddEven swaps the mapping: odd numbers go to the first group and
                    // even numbers to the second. EvenOdd sends odd numbers to the second
                    // group.
                    return !isOddNumber ? 1 : 0;
                }
                return isOddNumber ? 1 : 0;
            }

            if (ta.GroupAssignment.HasValue && groupCodes.Count > 0)
            {
                if (ta.GroupAssignment == CompetitorGroupAssignment.EvenOdd || ta.GroupAssignment == CompetitorGroupAssignment.OddEven)
                {
                    // The exception leaves Execute before the commit, so nothing of the event is
                    // kept.
                    if (groupCount != 2)
                        throw new ArgumentException($"{ta.GroupAssignment} CompetitorGroupAssignment can only be used with two groups");

                    for (int i = 0; i < sortedCompetitors.Count; i++)
                    {
                        var position = sortedCompetitors[i].Number;
                        var isOddNumber = ObriNo.Core.Extensions.StringExtensions.IsOdd(position);
                        int groupIndex = GetGroupIndex(isOddNumber);
                        sortedCompetitors[i].CompetitorGroupCode = groupCodes[groupIndex];
                    }
                    return importClass;
                }
                else if (ta.GroupAssignment == CompetitorGroupAssignment.Random)
                {
                    // Only the copy is shuffled, then groups are dealt round robin; five drivers
                    // and two groups give A,B,A,B,A in shuffled order.
                    sortedCompetitors.Shuffle();

                    for (int i = 0; i < sortedCompetitors.Count; i++)
                    {
                        sortedCompetitors[i].CompetitorGroupCode = groupCodes[(i % groupCount)];
                    }
                    return importClass;
                }
                else if (ta.GroupAssignment == CompetitorGroupAssignment.ChampionshipPosition)
                {
                    // Positions come from the championship table of this class. The lookup matches
                    // on the booking CustomerId against the stored competitor ExternalId. A
                    // competitor with no row keeps the 999 set below, so unranked drivers sort
                    // after ranked ones. With two
                    // groups and positions 0,1,2,3 the groups go A,B,A,B.
                    if (championship == null)
                    {
                        // With no championship to rank by, groups are dealt round robin in booking
                        // order.
                        for (int i = 0; i < sortedCompetitors.Count; i++)
                        {
                            sortedCompetitors[i].CompetitorGroupCode = groupCodes[i % groupCount];
                        }
                        return importClass;
                    }
                    // Loads every score row of every table of this championship at once, so the
                    // per-competitor lookup below runs in memory; with several tables, the first
                    // matching row gives the position.
                    var champCompetitors = _nhSession.Query<ChampionshipTable>()
                        .Where(ct => ct.Championship.Id == championship.Id)
                        .SelectMany(ct => ct.Scores.Select(s => new { ChampionshipId = ct.Championship.Id, ExternalId = s.Competitor.ExternalId, s.Position }))
                        .ToList();

                    var pairs = sortedCompetitors.Select(c =>
                        {
                            int position = 999;

                            position = champCompetitors
                            .Where(cc => cc.ChampionshipId == championship.Id && cc.ExternalId == c.CustomerId)
                            .Select(cc => (int?)cc.Position)
                            .FirstOrDefault() ?? position;
                            return (c, position);
                        })
                        .ToList();
                    // OrderBy is stable, so drivers with equal positions, such as the unranked
                    // 999s, keep their booking order.
                    var sortedPairs = pairs.OrderBy(c => c.position).ToList();

                    for (int i = 0; i < sortedPairs.Count; i++)
                    {
                        sortedPairs[i].c.CompetitorGroupCode = groupCodes[i % groupCount];
                    }
                }
                else if (ta.GroupAssignment != CompetitorGroupAssignment.None)
                {
                    // Any other assignment mode puts every competitor in the first group.
                    var defaultCode = groupCodes[0];
                    for (int i = 0; i < sortedCompetitors.Count; i++)
                    {
                        sortedCompetitors[i].CompetitorGroupCode = defaultCode;
                    }
                }
            }
            return importClass;
        }

        /// <summary>
        /// Compares names without regard to case or to extra spaces, so "John  Smith" matches "john
        /// smith". Only spaces are collapsed, and a blank name on either side never matches.
        /// </summary>
        private static bool MatchName(string existingName, string newName)
        {
            if (string.IsNullOrWhiteSpace(existingName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            var existingNameParts = string.Join(" ", existingName.Split([' '], StringSplitOptions.RemoveEmptyEntries)).ToLower();
            var newNameParts = string.Join(" ", newName.Split([' '], StringSplitOptions.RemoveEmptyEntries)).ToLower();

            return existingNameParts.Equals(newNameParts);

        }

        /// <summary>
        /// Disposes the injected session because this command owns it, then lets the base class
        /// clean up.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
