/*
 * Creates an event, with its competitors, sessions and heat result merges, from a cached booking
 * import, and announces it once the NHibernate transaction commits. Execute loads the track,
 * promoter and parsed templates, then feeds championships, competitor groups and competitors into
 * an EventBuilder and saves the event. CreateSessions then builds each class group's sessions,
 * using HeatsBuilder for heat race classes and TemplatedSessionBuilder otherwise. It schedules and
 * numbers those sessions and inserts emergency practices, and CreateMerges adds result merges over
 * heats. Dictionaries link import ids to the new entities across these steps, and AllocateGroups
 * must write group codes before competitors are matched to groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Builders;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Contracts.Notification;
using ObriNoService.Integrations.Import;
using ObriNoService.Queries;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command.Templates
{
    using TemplatedSession = ObriNoService.Builders.TemplatedSessionBuilder.TemplatedSession;

    /// <summary>
    /// Every read and write made by one Execute call goes through the injected session and shares
    /// its single transaction.
    /// </summary>
    public class CreateCompositeEventFromImportImpl : CommandImplBase<CreateCompositeEventFromImportArgs, CreateCompositeEventFromImportArgs.Response>
    {
        /// <summary>
        /// Fixed session type row ids. They are loaded as session types and compared against
        /// SessionType.Id when numbering sessions and picking heats and practices.
        /// </summary>
        private const int PracticeSessionTypeId = 1;
        private const int QualifyingSessionTypeId = 2;
        private const int HeatSessionTypeId = 4;
        private const int FinalSessionTypeId = 7;

        private readonly IImportClient _importClient;
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Shared by Execute and all the private helpers, so every query and save below happens
        /// inside the transaction that Execute opens.
        /// </summary>
        private readonly NHibernate.ISession _nhSession;

        public CreateCompositeEventFromImportImpl(NHibernate.ISession nhSession, IImportClient importClient, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _importClient = importClient;
            _messenger = messenger;
            _logger = logger;
        }
 
        /// <summary>
        /// Returns the new event id. If the import document, the track or the import defaults
        /// cannot be found, it throws. Only the import check runs before the transaction; the
        /// others throw inside it, so nothing is committed.
        /// </summary>
        public override CreateCompositeEventFromImportArgs.Response Execute(CreateCompositeEventFromImportArgs args)
        {
            var evtDetails = args.EventInfo;
                
            //grab cached import
            var doc = _importClient.GetCachedImport(evtDetails.ImportId.GetValueOrDefault());
            // A null ImportId becomes 0 through GetValueOrDefault. If no document comes back, the
            // command stops before any transaction is opened.
            if (doc == null)
            {
                throw new Exception(string.Format("Import document {0} not found", evtDetails.ImportId));
            }
            // Keyed by class grouping id, which the competitor loop matches against the import
            // class id. The class loop fills it, and the competitor loop and AllocateGroups read
            // it.
            var champMap = new Dictionary<Guid, Championship>();

            // These are assigned inside the transaction and read after it closes, to build the
            // messages.
            int eventId;
            DateTime today;
            IEnumerable<Session> sessions;
            bool provisional;
                
            // An exception anywhere before Commit disposes the transaction uncommitted. That
            // includes the track, template, import defaults and session steps.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                //load the track
                var track = _nhSession.Get<Track>(evtDetails.TrackId);
                // When the requested track is missing, an installation with exactly one track uses
                // it; otherwise the import fails.
                if(track == null)
                {
                    // All tracks are listed only when the requested id found nothing.
                    var tracks =_nhSession.QueryOver<Track>().List();

                    if (tracks.Count == 1)
                    {
                        track = tracks.First();
                    }
                    else
                    {
                        throw new Exception(string.Format("Track {0} not found", evtDetails.TrackId));
                    }
                }

                // The promoter id comes from the import document, not the request. Its
                // DefaultKartAssignmentType is the fallback when templates are parsed.
                var promoter = _nhSession.Get<Promoter>(doc.Promoter.Id);

                // Parsed templates keyed by class group ClassKey. A class group without a usable
                // template has no entry.
                var templates = LoadTemplates(evtDetails.ClassGroups, promoter);

                // The start time is the date part of EventDate plus StartTime, so an EventDate at
                // any time of day with StartTime 09:30 gives 09:30 on that day.
                var builder = new EventBuilder()
                    .WithName(evtDetails.EventName)
                    .WithDate(evtDetails.EventDate)
                    .WithStartTime(evtDetails.EventDate.Date.Add(evtDetails.StartTime))
                    .WithTrack(track)
                    .WithPromoter(promoter)
                    .WithBookingEventId(doc.ExternalEventId)
                    .WithBookingEventUri(doc.ImportUri)
                    .WithBookingEventSource(doc.EventSource)
                    .PublishResultsToWeb(evtDetails.PublishResultsToWeb, evtDetails.ResultsEventCode)
                    .WithImportDate(DateTime.UtcNow)
                    .ShowGridGeneration();
                    

                    // Team events mark the whole event as having team competitors.
                    if(doc.IsTeamEvent)
                    {
                        builder.WithTeamCompetitors();
                    }

                    // One template using the transponder map is enough to switch the whole event
                    // to transponder numbers. The same hasTxs value is passed to every
                    // championship and competitor group below.
                    bool hasTxs = templates.Any(x => x.Value.TemplateArgs.UseTransponderMap.GetValueOrDefault());
                    if (hasTxs)
                    {
                        builder.WithTransponderMap();
                        builder.WithNumberDisplayMode(NumberDisplayMode.TransponderNumber);
                    }

                    // Kart retention is set when any template retains karts. TeamOrder wins over
                    // ByCompetitor if any template asks for it, even when other templates do not.
                    if (templates.Any(x => x.Value.TemplateArgs.RetainKartAcrossSessions))
                    {
                        var kartAssignmentType = templates.Any(x => x.Value.TemplateArgs.KartAssignmentType == KartAssignmentType.TeamOrder)
                            ? KartAssignmentType.TeamOrder
                            : KartAssignmentType.ByCompetitor;
                        builder.WithKartAssignment(kartAssignmentType, true);
                    }

                    // Collects class codes from removed class groups.
                    var incomingClassGroupKeys = new HashSet<string>(
                        evtDetails.ClassGroups
                            .Where(g => g.Removed)
                            .SelectMany(g => g.ClassGrouping.Select(x => x.ClassCode)));

                    // Maps a class code joined with "_" to a group code, or a bare class code, to
                    // the group created for it. The competitor loop uses it to place each
                    // competitor.
                    var compGroupMap = new Dictionary<string, CompetitorGroup>();
                    // Keyed by the booking class id (ClsId), so later groupings of the same class
                    // reuse the first dummy championship and its external code.
                    var classMap = new Dictionary<Guid, Tuple<Championship, string>>();

                    // Flattens the kept class groups into one item per class grouping. Each item
                    // carries its group's ClassKey and Format, so templates and the heat race
                    // defaults can be found per grouping.
                    foreach (var ct in evtDetails.ClassGroups
                        .Where(x => !x.Removed)
                        .SelectMany(c => c.ClassGrouping
                            .Select(cg => new
                            {
                                ClassKey = c.ClassKey,
                                ClassGrouping = cg,
                                Format = c.Format
                            })))
                    {
                        //if the class has an ID just use that as the champ otherwise just create a dummy champ
                        var cg     = ct.ClassGrouping;
                        // A class with a championship id reuses that championship. Otherwise a
                        // dummy championship is created once per booking class id and shared by
                        // every grouping of that class, so the class is not duplicated in the
                        // event.
                        var champ  = cg.ChampionshipId.HasValue ? _nhSession.Get<Championship>(cg.ChampionshipId) : null;
                        // The code stays the grouping's ExternalId unless a stored dummy is
                        // reused. In that case every grouping of that ClsId takes the code stored
                        // by the first one.
                        var champCode = cg.ExternalId;
                        if (champ == null)
                        {
                            Tuple<Championship, string> tpl;
                            if (classMap.TryGetValue(cg.ClsId, out tpl))
                            {
                                champ     = tpl.Item1;
                                champCode = tpl.Item2;
                            }
                            else
                            {
                                champ = Championship.CreateDummy(_nhSession.Get<RaceClass>(cg.RaceClassId));
                                classMap[cg.ClsId] = new Tuple<Championship, string>(champ, champCode);
                                // The dummy championship is saved at once so that later groupings
                                // and the event can refer to it within this transaction.
                                _nhSession.Save(champ);
                            }
                        }

                        // Every grouping gets an entry here, whether its championship is real, new
                        // or reused, so its import competitors can be found below.
                        champMap[cg.Id] = champ;
                        builder.WithChampionship(champ, false, champCode, hasTxs);

                        // Groups with a blank code are ignored. The query is deferred and
                        // enumerated again by Any and foreach.
                        var competitorGroups = cg.CompetitorGroups
                            .Where(x => !string.IsNullOrWhiteSpace(x.Code));
                        // Null when the class group has no parsed template. The heat race
                        // fallbacks below then apply.
                        var template = templates.TryGetValue(ct.ClassKey, out var t) ? t : null;

                        // Groups come from the first source that has any: the import's own groups,
                        // then the template's groups, then one default group for the class.
                        if (competitorGroups.Any())
                        {
                            foreach (var grp in competitorGroups)
                            {
                                // Without a template, a heat race class gets template id -1 and
                                // the name "Heats", and other formats get nulls. UseTxMap is false
                                // when hasTxs is false. Otherwise it takes the template's flag, or
                                // when that is absent, true unless the race class is owner driver.
                                var compGroup = new CompetitorGroup
                                {
                                    ShortCode       = grp.Code,
                                    Name            = grp.Name,
                                    RaceClass       = champ.RaceClass,
                                    IsDefault       = false,
                                    ExternalClassId = champCode,
                                    EventTemplateId = template?.TemplateId ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? -1 : default(int?)),
                                    EventTemplateName = template?.TemplateName ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? "Heats" : null),
                                    UseTxMap = hasTxs && (template?.TemplateArgs.UseTransponderMap ?? !champ.RaceClass.IsOwnerDriver.IsTrue())
                                };
                                builder.WithCompetitorGroup(compGroup);
                                // The key is race class code plus "_" plus group code, the same
                                // form used for competitors below. The default group further down
                                // is keyed by the bare class code, which matches competitors with
                                // no group code.
                                compGroupMap[champ.RaceClass.Code + "_" + grp.Code] = compGroup;
                            }
                        }
                        else if (template != null && template.TemplateArgs.CompetitorGroups != null && template.TemplateArgs.CompetitorGroups.Length > 0)
                        {
                            foreach (var grpInfo in template.TemplateArgs.CompetitorGroups)
                            {
                                // Template groups are named after the class, so class "Junior"
                                // with template group "A" gives "Junior A".
                                var compGroup = new CompetitorGroup()
                                {
                                    ShortCode = grpInfo.Code,
                                    Name = champ.RaceClass.Name + " " + grpInfo.Name,
                                    RaceClass = champ.RaceClass,
                                    IsDefault = false,
                                    ExternalClassId = champCode,
                                    EventTemplateId = template?.TemplateId ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? -1 : default(int?)),
                                    EventTemplateName = template?.TemplateName ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? "Heats" : null),
                                    UseTxMap = hasTxs && (template?.TemplateArgs.UseTransponderMap ?? !champ.RaceClass.IsOwnerDriver.IsTrue())
                                };
                                builder.WithCompetitorGroup(compGroup);
                                // Same key form as the import groups above, so a competitor's
                                // CompetitorGroupCode from AllocateGroups finds this group.
                                compGroupMap[champ.RaceClass.Code + "_" + grpInfo.Code] = compGroup;
                            }
                        }
                        else
                        {
                            // The default group is keyed by the bare class code, or "" when the
                            // class has no code.
                            var compGroup = CompetitorGroup.DefaultFor(champ.RaceClass, hasTxs);
                            compGroup.ExternalClassId = champCode;
                            compGroup.EventTemplateId = template?.TemplateId ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? -1 : default(int?));
                            compGroup.EventTemplateName = template?.TemplateName ?? (ct.Format == ClassGroupFormatInfo.HeatRace ? "Heats" : null);
                            compGroup.UseTxMap = hasTxs && (template?.TemplateArgs.UseTransponderMap ?? !champ.RaceClass.IsOwnerDriver.IsTrue());
                            builder.WithCompetitorGroup(compGroup);
                            compGroupMap[champ.RaceClass.Code ?? ""] = compGroup;
                        }
                    }

                    // Maps the import competitor ExternalId to the championship competitor.
                    // CreateSessions and the heat grid lookup read it.
                    var competitorMap = new Dictionary<string, Competitor>();

                    // This second pass runs after every group exists, so any competitor can find
                    // its group in compGroupMap.
                    foreach (var classGroup in evtDetails.ClassGroups
                        .Where(x => !x.Removed))
                    {
                        // Pairs each imported competitor with its import class. Classes are taken
                        // from every class group in the document whose class id matches a grouping
                        // of this class group.
                        var groupCompetitors = doc.ClassGroups
                            .SelectMany(
                                g => g.Classes
                                    .Where(c =>
                                        classGroup
                                            .ClassGrouping
                                            .Any(cg => cg.Id == c.Id
                                                   ))).SelectMany(cls => cls.Competitors.Select(comp => new ValueTuple<ImportClass, ImportEventCompetitor>(cls, comp))).ToList();

                        // Allocation runs only for class groups with a parsed template that has an
                        // assignment mode and at least one competitor group.
                        if(templates.TryGetValue(classGroup.ClassKey, out var template))                            
                        {
                            // Group allocation writes CompetitorGroupCode onto the imported
                            // competitors, so it must run before they are added to the builder
                            // below.
                            if (template.TemplateArgs.GroupAssignment != null && template.TemplateArgs.CompetitorGroups.Length > 0)
                                AllocateGroups(template.TemplateArgs.GroupAssignment, template.TemplateArgs.CompetitorGroups, groupCompetitors, champMap);
                        }                        

                        // A competitor is added only when its import class id has a championship
                        // in champMap. Any other competitor is skipped without a warning.
                        foreach (var competitor in groupCompetitors)
                        {
                            //look up the championship
                            if (champMap.TryGetValue(competitor.Item1.Id, out var champ))
                            {
                                var comp = competitor.Item2;
                                // Existing championship competitors are matched and identified to
                                // the builder by CustomerId. competitorMap below uses the import
                                // ExternalId.
                                var externalId = comp.CustomerId;

                                //look for existing competitor with same external id

                                var champCompetitor = champ.Competitors.FirstOrDefault(c => c.ExternalId == externalId);
                                //match using aliases
                                if (champCompetitor == null)
                                {
                                    // Matching tries CustomerId first, then each merged customer
                                    // id in list order, then name. A name match is accepted only
                                    // for a competitor not yet tied to an external id.
                                    if (comp.MergedFromCustomerIds != null)
                                    {
                                        champCompetitor = comp.MergedFromCustomerIds.Select(
                                                   x =>
                                                       champ.Competitors.FirstOrDefault(
                                                           c => c.ExternalId == x)).FirstOrDefault(x => x != null);
                                    }
                                }

                                //match on name
                                if (champCompetitor == null)
                                {
                                    //find the competitor in the rclass
                                    champCompetitor = champ.Competitors.FirstOrDefault(c => MatchCompetitor(c, comp));
                                }

                                // No match at all creates a competitor in the championship's race
                                // class. The assignments below fill the rest.
                                if (champCompetitor == null)
                                {
                                    champCompetitor = new Competitor
                                    {
                                        RaceClass = champ.RaceClass,
                                    };
                                }
                                //set external id and add to map
                                champCompetitor.ExternalId = externalId;
                                // These fields always take the imported value, including nulls, so
                                // a re-import replaces what a matched competitor had.
                                champCompetitor.WasImported = true;
                                champCompetitor.Number = comp.Number;
                                champCompetitor.Name = comp.Name;
                                champCompetitor.ResultsNickname = comp.ResultsNickname;
                                champCompetitor.HideOnResults = comp.HideOnResults;
                                // A missing novice flag keeps the existing value, while name,
                                // number and the other fields are overwritten even when empty.
                                champCompetitor.IsNovice = comp.IsNovice ?? champCompetitor.IsNovice;
                                champCompetitor.SubClass = comp.SubClass;
                                champCompetitor.GlobalPrivenexId = comp.PrivenexId;
                                champCompetitor.ThirdPartyId = comp.ThirdPartyId;
                                // The license number and personal transponder are only written
                                // when the import has one, so an existing value survives an empty
                                // import field.
                                if (!string.IsNullOrWhiteSpace(comp.LicenseNumber))
                                {
                                    champCompetitor.LicenseNumber = comp.LicenseNumber;
                                }
                                if (comp.TransponderNumber.HasValue)
                                {
                                    champCompetitor.PersonalTransponder = comp.TransponderNumber.Value;
                                }
                               
                                // Keyed by the import's competitor ExternalId, which heat grids
                                // reference through ExternalCompetitorId. It is not keyed by
                                // CustomerId.
                                competitorMap[comp.ExternalId] = champCompetitor;

                                // A competitor whose code matches no group gets a null group from
                                // the lookup.
                                var grpKey = string.IsNullOrWhiteSpace(comp.CompetitorGroupCode) ? comp.ClassCode : champ.RaceClass.Code + "_" + comp.CompetitorGroupCode;
                                // With class code "JR" and group code "A" the key is "JR_A".
                                // Without a group code, the competitor's import ClassCode is used
                                // as it stands.
                                var grp = compGroupMap.TryGetValue(grpKey, out var g ) ? g : null;

                                builder.WithCompetitor(champCompetitor, grp);

                                // These calls name the entry by race class id and CustomerId, the
                                // pair used for the competitor just added.
                                if (comp.SignedOn)
                                {
                                    builder.IsSignedOn(champCompetitor.RaceClass.Id, externalId);
                                }

                                if (comp.IsLateEntry)
                                {
                                    builder.WithLateEntry(champCompetitor.RaceClass.Id, externalId);
                                }

                                if (comp.RegistrationOrder != null)
                                {
                                    builder.WithRegistrationOrder(champCompetitor.RaceClass.Id, externalId, comp.RegistrationOrder);
                                }

                                if (comp.EmailResults)
                                {
                                    builder.WithEmailResults(champCompetitor.RaceClass.Id, externalId, comp.EmailResults);
                                }

                                if (comp.PrintLaptimes)
                                {
                                    builder.WithPrintLaptimes(champCompetitor.RaceClass.Id, externalId, comp.PrintLaptimes);
                                }

                                // The last booking change is recorded for every competitor,
                                // whatever its value.
                                builder.WithLastBookingChanged(champCompetitor.RaceClass.Id, externalId, comp.LastChanged);

                                if (comp.IsClubMember)
                                {
                                    builder.WithIsClubMember(champCompetitor.RaceClass.Id, externalId);
                                    // A membership start date is only recorded for club members.
                                    if (comp.MembershipStartDate != null)
                                    {
                                        builder.WithMembershipStartDate(champCompetitor.RaceClass.Id, externalId, comp.MembershipStartDate.Value);
                                    }
                                }

                                if (comp.HireTransponder != null)
                                {
                                    builder.WithHireTransponder(champCompetitor.RaceClass.Id, externalId, comp.HireTransponder.Value);
                                }

                                if (!string.IsNullOrWhiteSpace(comp.CountryCode))
                                {
                                    builder.WithCountryCode(champCompetitor.RaceClass.Id, externalId, comp.CountryCode);
                                }

                                if (!string.IsNullOrWhiteSpace(comp.TeamName))
                                {
                                    builder.WithTeam(champCompetitor.RaceClass.Id, externalId, comp.TeamName);
                                }                                

                                // "0" is treated as no team.
                                if(!string.IsNullOrWhiteSpace(comp.ExternalTeamId) && comp.ExternalTeamId != "0")
                                {
                                    builder.WithExternalTeamId(champCompetitor.RaceClass.Id, externalId, comp.ExternalTeamId);
                                } 


                                if (!string.IsNullOrWhiteSpace(comp.Chassis))
                                {
                                    builder.WithChassis(champCompetitor.RaceClass.Id, externalId, comp.Chassis);
                                } 
                                if (!string.IsNullOrWhiteSpace(comp.Engine))
                                {
                                    builder.WithEngine(champCompetitor.RaceClass.Id, externalId, comp.Engine);
                                } 

                                // Team driver names are passed for every competitor, even when the
                                // list is empty.
                                builder.WithTeamDrivers(champCompetitor.RaceClass.Id, externalId, comp.TeamDriverNames.Select(d=> d.Name));
                        

                                if (!string.IsNullOrWhiteSpace(comp.LicenseNumber))
                                {
                                    builder.WithLicenseNumber(champCompetitor.RaceClass.Id, externalId, comp.LicenseNumber);
                                }

                                // The unregistered flag and the booking hash are recorded for
                                // every competitor.
                                builder.WithUnregistered(champCompetitor.RaceClass.Id, externalId, comp.Unregistered);
                                builder.WithBookingHash(champCompetitor.RaceClass.Id, externalId, comp.GetBookingHash());
                            }
                        }
                    }

                
               
                // Everything built so far becomes one event, which is saved before sessions and
                // merges are created from it.
                var evt = builder.Build();
                _nhSession.Save(evt);
                
                //workaround.  probably should just use an alias
                if (evt.PublishResultsToWeb && string.IsNullOrWhiteSpace(evt.ResultsEventCode))
                {
                    // The event's own id becomes the results code when publishing is on and no
                    // code was given, so id 512 gives "512".
                    evt.ResultsEventCode = evt.Id.ToString();
                    _nhSession.Update(evt);
                }

                // Read after the event is saved. If the defaults are missing, this throws and the
                // transaction is not committed.
                var importDefaults = LoadImportDefaults();
                
                // Sessions are created before merges. CreateSessions returns them in schedule
                // order, and they also supply the dates and ids used below.
                sessions = CreateSessions(evt, competitorMap, doc, evtDetails, importDefaults);                
                    
                //merge options
                CreateMerges(evt, competitorMap, doc, evtDetails, importDefaults);
                
                // The fold keeps the event date as the earliest day and raises the latest to the
                // last scheduled session day. EndDate only moves when sessions run past the
                // event's first day.
                var (firstDate, lastDate)  = sessions.Where(s => s.ScheduledStartTime != null).Aggregate(
                        (
                            earliest: evt.Date,
                            latest: evt.EndDate),
                        (
                            range,
                            session) => 
                        (
                            earliest: range.earliest,
                            latest: session.ScheduledStartTime.Value.Date > range.latest
                                ? session.ScheduledStartTime.Value.Date
                                : range.latest));    


                // An event whose sessions reach a third day gets that day as EndDate. One whose
                // sessions all fall on its first day keeps its EndDate.
                if (lastDate > firstDate)
                {
                    evt.EndDate = lastDate;
                }

                tx.Commit();

                eventId = evt.Id;
                // The event date and the provisional flag are captured before the transaction
                // closes, for the messages below.
                today   = evt.Date;
                // The event is announced as provisional when any group is an owner driver class.
                provisional = evt.Groups.Any(g => g.RaceClass.IsOwnerDriver.IsTrue());
            }

            // Notifications go out only after commit, so listeners see the saved event and session
            // ids.
            _messenger.Send(new EventAdded  { EventId = eventId, EventDate = today, SessionIds = sessions.Select(s => s.Id).ToArray() });
            // The EventCreated message follows EventAdded and only says whether the event is
            // provisional.
            _messenger.Send(new EventCreated{ EventId = eventId, Provisional = provisional});

            return Success(new CreateCompositeEventFromImportArgs.Response { NewEventId = eventId });
        }

        #region Allocation
        /// <summary>
        /// Writes CompetitorGroupCode onto the import competitor objects in place, and the
        /// competitor loop then reads those codes. A single group takes everyone. OddEven and
        /// EvenOdd need exactly two groups, and Random and ChampionshipPosition deal the
        /// competitors round robin. The enum's default value puts everyone in the first group, and
        /// any other value throws.
        /// </summary>
        private void AllocateGroups(CompetitorGroupAssignment? groupAssignment, CompetitorGroupTemplateInfo[] competitorGroups, List<ValueTuple<ImportClass, ImportEventCompetitor>> groupCompetitors, Dictionary<Guid, Championship> champMap)
        {
            // OddEven puts odd numbers in the first group, and EvenOdd puts them in
            // the second.
            int AllocationNumber(bool isOddNumber)
            {
                // Returns an index into groupCodes. Number 7 is odd, so OddEven gives 0 and
                // EvenOdd gives 1.
                return groupAssignment == CompetitorGroupAssignment.OddEven 
                    ? (isOddNumber ? 0 : 1) 
                    : (isOddNumber ? 1 : 0);
            }
                    
            // Codes in template order. Index 0 is the first group for every mode.
            var groupCodes = competitorGroups.Select(g => g.Code).ToList();
            var comps = groupCompetitors.Select(c => c.Item2).ToList();
            var numGroups = groupCodes.Count;
            // A single group takes everyone whatever the assignment mode.
            if (numGroups == 1)
            {
                for (var i = 0; i < comps.Count; i++)
                {
                    comps[i].CompetitorGroupCode = groupCodes[0];
                }
            }
            else if (groupAssignment == CompetitorGroupAssignment.OddEven ||
                     groupAssignment == CompetitorGroupAssignment.EvenOdd)
            {
                if (numGroups != 2)
                {
                    throw new ArgumentException(string.Format("{0} CompetitorGroupAssignment can only be used with two groups", groupAssignment));
                }
                
                for (var i = 0; i < comps.Count; i++)
                {
                    // The odd/even test uses each competitor's race number.
                    var isOddNumber = comps[i].Number.IsOdd();
                    var allocationNumber = AllocationNumber(isOddNumber);
                    comps[i].CompetitorGroupCode = groupCodes[allocationNumber];
                }
            }
            else if (groupAssignment == CompetitorGroupAssignment.Random)
            {
                // The shuffle modifies the comps list only; the competitors are then dealt round
                // robin. With 7 competitors and 3 groups, the groups get 3, 2 and 2.
                comps.Shuffle();
                for (var i = 0; i < comps.Count; i++)
                {                    
                    comps[i].CompetitorGroupCode = groupCodes[i % numGroups];
                }
            }
            else if (groupAssignment == CompetitorGroupAssignment.ChampionshipPosition)
            {
                // Standings come from existing championship tables for every championship in this
                // import, not just this class group.
                var champIds = new HashSet<int>(champMap.Values.Select(ch => ch.Id));
                // Loaded once for all championships and filtered in memory for each competitor
                // below.
                var champCompetitors = _nhSession.Query<ChampionshipTable>()
                    .Where(ct => champIds.Contains(ct.Championship.Id))
                    .SelectMany(ct =>ct.Scores.Select(s => new
                    {
                        ChampionshipId = ct.Championship.Id,
                        s.Competitor.ExternalId,
                        s.Position
                    })).ToList();

                // Competitors are dealt round robin by championship position, so leaders spread
                // across groups: positions 1, 2, 3, 4 with 2 groups go A, B, A, B. Anyone unranked
                // sorts last at 999.
                var sorted = groupCompetitors.Select(c =>
                {
                    //default to a large number so competitors without a position go at the end
                    var position = 999;
                    // The position is found by championship id and CustomerId. Competitors with
                    // equal positions keep their input order, because OrderBy is stable.
                    if (champMap.TryGetValue(c.Item1.Id, out var champ))
                    {
                        position = champCompetitors
                            .Where(cc => cc.ChampionshipId == champ.Id && cc.ExternalId == c.Item2.CustomerId)
                            .Select(cc => (int?)cc.Position)
                            .FirstOrDefault() ?? position;
                    }
                    return new
                    {
                        c.Item2,
                        Position = position
                    };
                }).OrderBy(c => c.Position).ToList();
                
                for (var i = 0; i < sorted.Count; i++)
                {                    
                    // Groups are dealt one at a time, so with 3 groups the 4th ranked competitor
                    // joins the 1st in group A.
                    sorted[i].Item2.CompetitorGroupCode = groupCodes[i % numGroups];
                }
            }
            else if (groupAssignment == default(CompetitorGroupAssignment))
            {
                // Everyone goes to the first group, even when the template defines several.
                var groupCode = groupCodes[0];
                for (var i = 0; i < comps.Count; i++)
                {
                    comps[i].CompetitorGroupCode = groupCode;
                }
            }
            else
            {
                // A null mode would also end here, but the caller passes only non-null modes.
                throw new NotImplementedException(string.Format("Unknown CompetitorGroupAssignment {0}", groupAssignment));                
            }
        }
        #endregion
        
        /// <summary>
        /// Map from ClassKey to parsed template. If two class groups share a ClassKey, the later
        /// one overwrites the earlier.
        /// </summary>
        private Dictionary<string, EventTemplateParseResult> LoadTemplates(RaceClassGroupInfo[] classGroups, Promoter promoter)
        {
            // Only class groups with a positive template id are loaded. A template that fails to
            // parse is logged and left out of the map, so its class is treated as having no
            // template.
            var templateIds = classGroups.Where(g => g.Template > 0).Select(g => g.Template).ToList();

                // All templates are fetched in one query and matched to class groups in memory.
                var templates = _nhSession.Query<EventTemplate>().Where(t => templateIds.Contains(t.Id)).ToList();

                var map = new Dictionary<string, EventTemplateParseResult>();

                foreach(var cg in classGroups)
                {
                    var template = templates.FirstOrDefault(t => t.Id == cg.Template);

                    if(template != null)
                    {
                        try
                        {
                            var tplArgs = TemplateParser.DeserializeTemplateParameters(template.TemplateParameters, _logger);
                            // The promoter's kart assignment type is passed to the parser as the
                            // default.
                            var parseResult = TemplateParser.ParseTemplate(template.Id, template.Name, tplArgs, promoter.DefaultKartAssignmentType);
                            map[cg.ClassKey] = parseResult;
                        }
                        catch(Exception ex)
                        {
                            _logger.Warn("Unable to parse template " + template.Id + " - " + template.Name, ex);
                        }
                    }
                }

                return map;
        }
        
        /// <summary>
        /// Import defaults are required. Heat race session creation and merge creation both read
        /// their HeatSettings.
        /// </summary>
        private ImportDefaultInfo LoadImportDefaults()
        {
            var importDefaults = ImportDefaultsQueries.LoadImportDefaults(_nhSession);

            if(importDefaults == null)
            {
                throw new Exception("Import defaults have not been configured.  Please configure before doing the import");
            }

            return importDefaults;
        }

        /// <summary>
        /// Returns false at once for an existing competitor that already has a real external id.
        /// Only unmatched competitors can be claimed by name.
        /// </summary>
        private static bool MatchCompetitor(Competitor existing, ImportEventCompetitor imported)
        {
            //don't match if the current comp is matched       
            if (!string.IsNullOrWhiteSpace(existing.ExternalId) && existing.ExternalId != "0")
            {
                return false;
            }

            // Names compare case insensitively with runs of spaces collapsed, so "John  Smith"
            // matches "john smith".
            var nameMatch = string.Join(" ", existing.Name.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)).ToLower();
            var importedName = string.Join(" ", imported.Name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToLower();
            return nameMatch.Equals(importedName);

        }

        /// <summary>
        /// Returns the event's sessions in schedule order, numbered from 0 and given start times
        /// and race numbers, with any emergency practices inserted.
        /// </summary>
        private IEnumerable<Session> CreateSessions(Event evt,
                                                    Dictionary<string, Competitor> competitorMap,
                                                    ImportEventDetails doc,
                                                    ImportEventDetailsInfo evtDetails,
                                                    ImportDefaultInfo importDefaults)

        {
            //handle heat/final sessions that are split by group

                var groupMap = evtDetails.ClassGroups.Where(g => !g.Removed)
                    .SelectMany(g => Enumerable.Select(g.ClassGrouping, cg => new { g.GroupId, cg }))
                    .SelectMany(x => !x.cg.CompetitorGroups.Any() ?
                          new []{new ImportCompetitorGroupInfo{ Code = ""}} :
                          x.cg.CompetitorGroups, (x, cg) => new {x.GroupId, clsId = x.cg.RaceClassId, seq = x.cg.Sequence, grpCode = cg.Code })
                    .OrderBy(g => g.seq)
                    .ToLookup(x => x.GroupId, x => evt.Groups.Where(
                        g => g.RaceClass.Id == x.clsId && 
                        (string.IsNullOrWhiteSpace(x.grpCode) || x.grpCode == g.ShortCode))).ToDictionary(x => x
                        .Key, x => x.SelectMany(g => g).ToList());

                    
                // groupMap, built above, maps each class group id to the event groups of its
                // classes, in grouping sequence order. A grouping with no import groups takes
                // every group of its race class; otherwise it takes only the groups whose
                // ShortCode matches. The value for each class group is a pair: its interleave flag
                // and its sessions.
                var groupSessions =
                    evtDetails.ClassGroups.Where(g => !g.Removed)
                        .ToDictionary(cg => cg, cg =>
                        {
                            List<CompetitorGroup> groups;
                            if (!groupMap.TryGetValue(cg.GroupId, out groups))
                                groups = new List<CompetitorGroup>();
                            // A class group that found no event groups still gets its sessions
                            // built, with an empty group list.
                            return CreateSessionsForGroup(cg, evt, competitorMap, groups, doc, evtDetails, importDefaults);
                        });                

                // Item1 is the template's Interleave flag, which defaults to true. Interleaved
                // groups are sorted together by round, group number and sequence so their sessions
                // alternate. Groups with Interleave false are appended afterwards, each block
                // sorted on its own.
                var customGroups = groupSessions.Where(x => !x.Value.Item1).ToList();

                // In the interleaved block, sessions from different class groups with the same
                // Round sit together, ordered by GroupNumber and then Sequence.
                var sessionList =
                    groupSessions.Where(x => x.Value.Item1)
                        .SelectMany(x => x.Value.Item2)
                        .OrderBy(
                            x => x.Round)
                        .ThenBy(
                            x => x.GroupNumber)
                        .ThenBy(
                            x => x.Sequence)
                        .Concat(
                            customGroups.
                            SelectMany(x => x.Value.Item2
                            .OrderBy(
                                y => y.Round)
                            .ThenBy(
                                y => y.GroupNumber)
                            .ThenBy(
                                y => y.Sequence)))
                        .ToList();

                // Session numbers start at 0 and race numbers at 1.
                int sequence = 0;
                int raceNumber = 1;
                

                // An event with no start time starts its first session at 10:00 on the event date.
                var now = evt.ScheduledStartTime ?? evt.Date.Date.AddHours(10);

                // now is the end of the last scheduled session and lastDuration the grid gap after
                // it. lastDate is the latest day reached.
                var lastDate = now.Date;
                var lastDuration = TimeSpan.Zero;

                var sessions = new List<Session>();

                foreach (var templatedSession in sessionList)
                {
                    var session = templatedSession.Session;
                    // Numbers are assigned in the merged sort order: every interleaved group's
                    // sessions first, then non-interleaved groups.
                    session.Number = sequence++;

                    DateTime start;
                    // A session whose preset start falls on a later day than the last one
                    // scheduled starts a new day at its own time, and that day becomes lastDate.
                    // Any other session is chained after the previous one.
                    if (session.ScheduledStartTime != null && session.ScheduledStartTime.Value.Date > lastDate)
                    {
                        //a session on a later day keeps its own time of day
                        start = session.ScheduledStartTime.Value.Date.Add(session.ScheduledStartTime.Value.TimeOfDay);
                        // Later sessions on this day chain from this session's end.
                        lastDate = start.Date;
                    }
                    else
                    {
                        // An explicit template offset takes precedence over the grid gap left by
                        // the previous session. For the first session lastDuration is zero, so it
                        // starts exactly at the event start.
                        start = now.Add(templatedSession.StartTimeOffset ?? lastDuration);
                    }

                    // Every session leaves this loop with a start time, which later code relies
                    // on.
                    session.ScheduledStartTime = start;

                    // A session with no duration is treated as 10 minutes. After a 12 minute race
                    // starting at 10:00, the next unoffset session starts at 10:12 plus the 5
                    // minute race grid gap, which is 10:17.
                    now        = start.Add(session.Duration == null ? 10.Minutes() : session.Duration.TimeInMinutes());
                    //add time for grids
                    lastDuration = session.SessionType.IsRace ? 5.Minutes() : 3.Minutes();

                    // Race numbers count only races, plus qualifying when the promoter numbers
                    // qualifying. Practice sessions get no race number, so numbering skips them.
                    if (session.SessionType.IsRace ||
                        (session.Event.Promoter.RaceNumebrsForQual && session.SessionType.Id == QualifyingSessionTypeId))
                    {
                        // Practice, heat, heat gives null, 1, 2.
                        session.RaceNumber = raceNumber++;
                    }
                    else
                    {
                        session.RaceNumber = null;
                    }
                    sessions.Add(session);
                }

                if (evtDetails.NumberOfEmergencyPracticeSessions > 0)
                {
                    // Emergency practices go directly after the last practice session. With no
                    // practice they go first and run 3 laps from the event start.
                    var last = sessions.Select((s, ix) => new{s, ix}).LastOrDefault(x => x.s.SessionType.Id == PracticeSessionTypeId);

                    // Emergency practices copy the last practice's duration, or run 3 laps when
                    // there is no practice.
                    var insertAt = last == null ? 0 : last.ix + 1;
                    var duration = last == null ? SessionDuration.WithLaps(3) : last.s.Duration;
                    var pracSessionType = _nhSession.Get<SessionTypeBase>(PracticeSessionTypeId);
                    
                    // The first emergency practice starts one minute after the last practice's
                    // start, or at the event start. If neither exists, no start time is set.
                    var startTime = last?.s.ScheduledStartTime?.AddMinutes(1) ?? evt.ScheduledStartTime;

                    // Emergency practices are named 1, 2 and so on, with grid keys "ep1", "ep2",
                    // and each includes every class group's event groups once.
                    for (var ix = 1; ix <= evtDetails.NumberOfEmergencyPracticeSessions; ix++)
                    {
                        //create an inserted practice session
                        var builder = new SessionBuilder()
                            .WithName($"Emergency practice {ix}")
                            .WithGridKey("ep" + ix)
                            .WithType(pracSessionType)
                            .WithDuration(duration)
                            .WithGroups(groupMap.Values.SelectMany(g => g).Distinct())
                            .AutoAssignTx();
                            if (startTime.HasValue)
                            {
                                builder.WithStartTime(startTime.Value);
                                // The gap is the duration's time span plus 3 minutes, and 10
                                // minutes when there is no duration.
                                var durationTimeSpan =
                                    duration != null ? duration.ToTimeSpan().Add(3.Minutes()) : 10.Minutes();
                                    
                                // Each emergency practice starts its length plus 3 minutes after
                                // the previous one, or 10 minutes after it when it has no
                                // duration.
                                startTime =  startTime.Value + durationTimeSpan;
                            }

                        var p = builder.Build(evt);

                        // Inserting an emergency practice pushes every later scheduled session
                        // back by the practice duration plus 3 minutes of grid time. When duration
                        // is null, later sessions are not moved.
                        if (sessions.Count <= insertAt)
                        {
                            // With nothing after the insert point, the practice is appended and no
                            // session moves.
                            sessions.Add(p);
                        }
                        else
                        {
                            sessions.Insert(insertAt, p);
                            // A practice whose time span is 8 minutes pushes each later session
                            // back by 11 minutes. Earlier emergency practices lie before insertAt
                            // and are not moved again.
                            for (var ix2 = insertAt + 1; ix2 < sessions.Count; ix2++)
                            {
                                if (sessions[ix2].ScheduledStartTime != null &&
                                    duration != null)
                                {
                                    sessions[ix2].ScheduledStartTime = sessions[ix2]
                                        .ScheduledStartTime.Value.Add( duration.ToTimeSpan().Add(3.Minutes()));
                                }
                            }
                        }
                        // insertAt advances so several emergency practices keep their numbering
                        // order, 1, 2, 3. Their Number and RaceNumber are not set by the loop
                        // above.
                        insertAt++;
                    }
                }
            // Emergency practices keep the numbering loop's untouched Number and RaceNumber
            // values.
            return sessions;
        }

        /// <summary>
        /// Runs only when HeatSettings ask for a result merge. Each set of heat sessions becomes
        /// one merge with NoResult status, carrying the configured merge type, tiebreaks and
        /// session count.
        /// </summary>
        private void CreateMerges(Event evt,
                                  Dictionary<string, Competitor> competitorMap,
                                  ImportEventDetails doc,
                                  ImportEventDetailsInfo evtDetails,
                                  ImportDefaultInfo msaDefaults)
        {
            //when there are multiple groups races holding the same competitors, set up a merge            

            if(msaDefaults.HeatSettings != null && msaDefaults.HeatSettings.CreateResultMerge)
            {
                var mergeOpts = msaDefaults.HeatSettings.MergeSettings;

                // Championship point schemes are loaded once and added to every merge.
                var champPointSchemes = _nhSession.QueryOver<PointsSchemeBase>()
                    .WhereRestrictionOn(x => x.Id)
                    .IsIn(mergeOpts.ChampPoints)
                    .List<PointsSchemeBase>();

                IEnumerable<IGrouping<CompetitorGroups, Session>> sessionsByGroup;

                // With SplitByClass, each competitor group gets its own merge over every heat it
                // appears in. Otherwise heats sharing the exact same set of groups form one merge.
                if (mergeOpts.SplitByClass)
                {
                    // A heat shared by two groups appears under both keys, so it qualifies for
                    // both groups' merges.
                    sessionsByGroup =
                       evt.Sessions.Where(
                           x =>
                               x.SessionType.Id == HeatSessionTypeId &&
                                 evtDetails.ClassGroups.Any(
                                    g => g.Format == ClassGroupFormatInfo.HeatRace &&
                                         x.Groups.Any(sg => g.ClassGrouping.Any(cg => cg.ClassCode == sg.RaceClass.Code))))
                           .SelectMany(s => s.Groups, (s, g) => new {s, g})
                           .Select(x => new
                           {
                               g = new CompetitorGroups(new[] { x.g }),
                               s = x.s
                           })
                           .GroupBy(x => x.g, x => x.s);
                }
                else
                {
                    sessionsByGroup =
                        evt.Sessions.Where(
                            x => x.SessionType.Id == HeatSessionTypeId
                                 && evtDetails.ClassGroups.Any(
                                     g =>
                                         g.Format == ClassGroupFormatInfo.HeatRace &&
                                         x.Groups.Any(sg => g.ClassGrouping.Any(cg => cg.ClassCode == sg.RaceClass.Code))))
                            .Select(s => new
                            {
                                g = new CompetitorGroups(s.Groups),
                                s
                            })
                            .GroupBy(x => x.g, x => x.s);
                }

                foreach (var gnp in sessionsByGroup)
                {
                    // A merge of groups "A" and "B" is named "A / B Result", and a single group
                    // "A" is named "A Result". Its type and tiebreaks use Load, which gives
                    // references without querying.
                    var merge = new Merge
                    {
                        Name = (gnp.Key.Groups.Count() != 1 ? string.Join(" / ", gnp.Key.Groups.Select(x => x.Name)) : gnp.Key.Groups.First().Name) + " Result",
                        Events = new HashSet<Event> { evt },
                        MergeOn = mergeOpts.MergeOn,
                        MergeOption = mergeOpts.MergeOption,
                        MergeType = _nhSession.Load<MergeTypeBase>(mergeOpts.MergeTypeId),
                        MergeTiebreak = mergeOpts.MergeTiebreak == null ? null : new MergeTiebreak
                        {
                            Tiebreak = _nhSession.Load<MergeTiebreakBase>(mergeOpts.MergeTiebreak.TiebreakId),
                            ApplyTo = mergeOpts.MergeTiebreak.ApplyTo
                        },
                        MergeTiebreak2 = mergeOpts.MergeTiebreak2 == null ? null : new MergeTiebreak
                        {
                            Tiebreak = _nhSession.Load<MergeTiebreakBase>(mergeOpts.MergeTiebreak2.TiebreakId),
                            ApplyTo = mergeOpts.MergeTiebreak2.ApplyTo
                        },
                        MergeTiebreak3 = mergeOpts.MergeTiebreak3 == null ? null : new MergeTiebreak
                        {
                            Tiebreak = _nhSession.Load<MergeTiebreakBase>(mergeOpts.MergeTiebreak3.TiebreakId),
                            ApplyTo = mergeOpts.MergeTiebreak3.ApplyTo
                        },
                        SessionsToCount = mergeOpts.SessionsToCount,
                        
                        Status = MergeStatus.NoResult
                    };
                    // The merge covers the groups in its key, and every heat in its set counts as
                    // a qualifying session.
                    foreach (var group in gnp.Key.Groups)
                    {
                        merge.AddGroup(group);
                    }

                    foreach (var @group in gnp)
                    {
                        merge.QualifyingSessions.Add(@group);                        
                    }

                    foreach (var point in champPointSchemes)
                    {
                        merge.PointSchemes.Add(new SessionPointScheme
                        {
                            PointSchemeType = PointSchemeType.Championship,
                            PointScheme = point
                        });
                    }

                    if (champPointSchemes.Any())
                    {
                        // The merge takes the first champ round found among its heats, only when
                        // championship points are awarded.
                        merge.ChampRound = gnp.Where(s => s.ChampRound.HasValue).Select(s => s.ChampRound).FirstOrDefault();
                    }

                    // Each merge is saved inside the caller's transaction.
                    _nhSession.Save(merge);
                }
            } 
        }

        /// <summary>
        /// Returns whether the class group's sessions interleave with other groups, and those
        /// sessions. Heat race classes use the import's heat defaults, and other formats use their
        /// stored template.
        /// </summary>
        private Tuple<bool, IList<TemplatedSession>> CreateSessionsForGroup(
            RaceClassGroupInfo cg,
            Event evt,
            IReadOnlyDictionary<string, Competitor> competitorMap,
            IReadOnlyCollection<CompetitorGroup> groups,
            ImportEventDetails doc,
            ImportEventDetailsInfo evtDetails,
            ImportDefaultInfo importDefaults)
        {
            // Load gives references without querying and is used for the heat race session types.
            var practiceSessionType = _nhSession.Load<SessionTypeBase>(PracticeSessionTypeId);
            var heatSessionType = _nhSession.Load<SessionTypeBase>(HeatSessionTypeId);
            var finalSessionType = _nhSession.Load<SessionTypeBase>(FinalSessionTypeId);


            var sessions = new List<TemplatedSession>();
            // Template classes take Interleave from the template, and heat race classes always
            // interleave.
            var interleaveTemplateSequence = true;

            // Duplicate session names in TemplateDurations make ToDictionary throw.
            var durationDict = (cg.TemplateDurations ?? new TemplateSessionDurationInfo[]{})
                .ToDictionary(x => x.SessionName);

            if(durationDict == null)
            {
                durationDict = new Dictionary<string, TemplateSessionDurationInfo>();
            }

                // The heat race format takes durations from TemplateDurations, with session names
                // "Practice", "Heat", "Final", "B Final" and "C Final".
                if (cg.Format == ClassGroupFormatInfo.HeatRace)
                {
                    // Heat grid points and heat championship points come from id lists in the heat
                    // defaults.
                    var heatGridPoints = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(importDefaults.HeatSettings.HeatGridPoints).List();
                    var heatChampPoints = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(importDefaults.HeatSettings.HeatChampPoints).List();

                    var importSettings = importDefaults.HeatSettings;

                    // Missing durations parse from an empty string. A B final without its own
                    // duration uses the final's, and a C final uses the B final's.
                    SessionDuration.TryParse(durationDict.TryGetValue("Practice", out var practiceDuration) ? practiceDuration.Duration : "", out var practiceDur);
                    SessionDuration.TryParse(durationDict.TryGetValue("Heat", out var heatDuration) ? heatDuration.Duration : "", out var heatDur);
                    var final = durationDict.TryGetValue("Final", out var finalSessionDuration) ? finalSessionDuration.Duration : "";

                    // A class group with no "Final" entry parses an empty string.
                    SessionDuration.TryParse(final, out var finalDur);

                    var bFinal = durationDict.TryGetValue("B Final", out var bFinalDuration) ? bFinalDuration.Duration : final;
                    SessionDuration.TryParse(bFinal, out var bFinalDur);
                    SessionDuration.TryParse(durationDict.TryGetValue("C Final", out var cFinalDuration) ? cFinalDuration.Duration : bFinal, out var cFinalDur);

                    // The finals grid type and tiebreak are fetched by the ids in the heat
                    // defaults.
                    var finalsGridType = _nhSession.Get<GridTypeBase>(importSettings.FinalsGridType);
                    var finalsGridTie = _nhSession.Get<GridTiebreakBase>(importSettings.FinalsGridTiebreak);

                    // B and C final points stay null when no ids are configured. A final points
                    // are always queried.
                    var cFinalChampPoints = importSettings.CFinalChampPoints == null ?
                            null :
                            _nhSession.QueryOver<PointsSchemeBase>()
                                .WhereRestrictionOn(ps => ps.Id)
                                .IsIn(importSettings.CFinalChampPoints)
                                .List();

                    var bFinalChampPoints = importSettings.BFinalChampPoints == null ?
                            null :
                            _nhSession.QueryOver<PointsSchemeBase>()
                                .WhereRestrictionOn(ps => ps.Id)
                                .IsIn(importSettings.BFinalChampPoints)
                                .List();

                    var aFinalChampPoints = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(importSettings.AFinalChampPoints).List();

                    // The grid callback is called with a heat index and returns that heat's grid
                    // from the import. The B final duration is the last argument, after the C
                    // final settings.
                    var sb = new HeatsBuilder()
                        .WithGroups(groups, cg.Name, cg.Sequence, cg.GroupType)
                        .WithGridCompetitors(cg.NumberOfCompetitors, heatIndex => GetSessionCompetitorsAndGroups(cg, evt, competitorMap, doc.ImportHeats, heatIndex))
                        .WithPractice(practiceDur, cg.PracticeType, practiceSessionType)
                        .WithHeats(heatDur, heatSessionType, cg.NubmerOfHeats, heatGridPoints,
                            importSettings.SplitHeatGridPointsByClass, heatChampPoints,
                            importSettings.SplitHeatChampPointsByClass)
                        .WithFinals(finalsGridType,
                            finalDur,
                            finalSessionType,
                            finalsGridTie,
                            aFinalChampPoints,
                            importSettings.SplitFinalChampPointsByClass,

                            importSettings.BFinalThreshold,
                            bFinalChampPoints,
                            importSettings.AFinalAutoQualifiers,
                            importSettings.NumberToPromoteFromB,
                            cFinalDur,
                            importSettings.CFinalThreshold,
                            cFinalChampPoints,
                            importSettings.BFinalAutoQualifiers,
                            importSettings.NumberToPromoteFromC,
                            bFinalDur);

                    // The championship round, a track and auto print are only applied when set.
                    if(cg.ChampRound.HasValue)
                    {
                        sb.WithChampRound(cg.ChampRound.Value);
                    }

                    if (cg.TrackId.HasValue)
                    {
                        sb.WithTrack(_nhSession.Load<Track>(cg.TrackId));
                    }

                    if (importSettings.AutoPrintResults)
                    {
                        sb.WithAutoPrintResults();
                    }

                    var hSessions = sb
                        .Build(evt);
                    sessions.AddRange(hSessions);
                }
                else
                {
                    // Templates are loaded again here rather than taken from the parsed map, so a
                    // missing template throws for this class.
                    var template = _nhSession.Get<EventTemplate>(cg.Template);
                    if (template == null)
                    {
                        throw new Exception(string.Format("Template {0} not found!", cg.Template));
                    }
                    // Parse errors here are not caught, so they abort the whole import.
                    // LoadTemplates logs them and skips the template.
                    var tplArgs = TemplateParser.DeserializeTemplateParameters(template.TemplateParameters, _logger);
                    var parseResult = TemplateParser.ParseTemplate(template.Id, template.Name, tplArgs, evt.Promoter.DefaultKartAssignmentType);

                    // The event competitors whose group belongs to this class group.
                    var compGroupList = evt.EventCompetitors.Where(c => groups.Contains(c.Group))
                        .ToList();

                    // A track is passed only when the class runs on a different track from the
                    // event.
                    var track = !cg.TrackId.HasValue || cg.TrackId == evt.Track.Id
                            ? null
                            : _nhSession.Load<Track>(cg.TrackId.Value);

                    // Same grid lookup as the heat race path, so templated heats also take their
                    // grids from the imported heats.
                    Func<int, IReadOnlyCollection<ValueTuple<short, EventCompetitor, string[]>>> getCompetitors = heatIndex => GetSessionCompetitorsAndGroups(cg, evt, competitorMap, doc.ImportHeats, heatIndex);

                    // The durations keyed by session name are passed in, so the builder can use
                    // the durations entered for this class group.
                    var templatedSessions = new TemplatedSessionBuilder()                        
                        .WithDurations(durationDict)
                        .Build(parseResult.TemplateArgs,
                            evt.Promoter,
                            evt,
                            groups,
                            compGroupList,
                            cg.Name,
                            cg.ChampRound,
                            _nhSession,
                            cg.Sequence,
                            track,
                            getCompetitors);

                    

                    sessions.AddRange(templatedSessions.Item1.Select(x => x));

                    // A template with no Interleave value keeps the default of true.
                    if(parseResult.TemplateArgs.Interleave != null)
                    {
                        interleaveTemplateSequence = parseResult.TemplateArgs.Interleave.Value;
                    }
                }
                return Tuple.Create(interleaveTemplateSequence, (IList<TemplatedSession>)sessions);
        }
        
        /// <summary>
        /// Returns the grid for the specified competitor group and heat
        /// </summary>
        private IReadOnlyCollection<ValueTuple<short, EventCompetitor, string[]>> GetSessionCompetitorsAndGroups(
            RaceClassGroupInfo cg,
            Event evt, 
            IReadOnlyDictionary<string, Competitor> competitorMap, 
            IEnumerable<ImportHeat> importHeats,  
            int heatIndex)
        {
            // The grid sequence is shared across class keys, so a combined grid continues the
            // numbering rather than restarting at 0.
            short sequence = 0;
            var competitors = new List<ValueTuple<short, EventCompetitor, string[]>>();

            // For Combined groups the booking system keys one heat list by all class external ids,
            // sorted and joined with "_". Otherwise each class has its own key. The sort makes the
            // key independent of the order of ClassGrouping.
            var classGroupKeys = cg.GroupType != GroupTypeInfo.Combined
                ? cg.ClassGrouping.Select(g => g.ExternalId.ToString())
                : new[] {string.Join("_", cg.ClassGrouping.Select(g => g.ExternalId).OrderBy(x => x))};

            // A key with no heat of this index adds nothing to the grid.
            foreach (var key in classGroupKeys)
            {
                var impHeat = importHeats.FirstOrDefault(gr => gr.ClassKey == key && gr.Number == heatIndex);

                if (impHeat != null)
                {
                    var competitorSet = new HashSet<EventCompetitor>();
                    // Before each class key's grid the sequence is rounded up to an even number,
                    // so every class starts on the same side of the grid. With 5 competitors in
                    // the first class (0 to 4), the next class starts at 6 rather than 5.
                    if (sequence % 2 == 1)
                    {
                        //need odd number gris so get show the right front rows first
                        sequence++;
                    }

                    // Competitors are placed in the import's grid position order, and each takes
                    // the next sequence number.
                    foreach (var hg in impHeat.Grid.OrderBy(x => x.Position))
                    {
                        Competitor comp = null;

                        // The heat grid refers to competitors by ExternalId, the same key
                        // competitorMap uses.
                        if (hg.ExternalCompetitorId == null ||
                            !competitorMap.TryGetValue(hg.ExternalCompetitorId, out comp))
                        {
                            _logger.WarnFormat(
                                "Cannot add competitor {0} to {1} grid for heat {2} - competitor not found in map!",
                                hg.ExternalCompetitorId, cg.Name, heatIndex);
                        }
                        // When the grid entry has no mapped competitor, comp stays null and this
                        // lookup looks for an event competitor with a null Competitor. Such
                        // entries are normally skipped by the null check below.
                        var evtComp = evt.EventCompetitors.FirstOrDefault(c => c.Competitor == comp);

                        // The set stops a competitor listed twice in one heat grid from taking two
                        // grid slots. It is created per class key, so it does not dedupe across
                        // keys.
                        if (evtComp != null && !competitorSet.Contains(evtComp))
                        {
                            competitorSet.Add(evtComp);

                            // Each entry is the grid slot, the event competitor and that grid
                            // entry's driver names.
                            competitors.Add(new ValueTuple<short, EventCompetitor, string[]>(sequence++, evtComp, hg.DriverNames));
                        }
                    }
                }
            }
            // An empty list means no imported grid was found for this heat.
            return competitors;
        }
    }
}
