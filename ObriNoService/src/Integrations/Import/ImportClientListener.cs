/*
 * Keeps local race data and an external booking system in step in both directions. Initialize
 * subscribes, for each promoter whose EventSource is WebCampSite, to the import client's
 * event-change and competitor-change streams, and to four local messenger messages that push event
 * results back out through SendResults. On a competitor change, OnEventCompetitorsChanged pulls
 * the changed entries once, merges them into each matching local event inside that event's own
 * transaction, and only after commit sends grid, competitor and event-updated messages. Every
 * subscription handle goes into one list so Dispose can release them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using ObriNoService.Queries;
using ObriNoService.Utils;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using NHibernate.Linq;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// IDisposable here only tears down the subscriptions collected by Initialize.
    /// </summary>
    public class ImportClientListener : IImportClientListener, IDisposable
    {
        private readonly IImportClient _importClient;
        private readonly IServiceLocator _serviceLocator;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        /// <summary>
        /// Initialize appends to this list without checking it, so a second call without Dispose
        /// adds a second set of handlers.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Only stores dependencies; nothing is subscribed until Initialize runs.
        /// </summary>
        public ImportClientListener(IImportClient importClient, IServiceLocator serviceLocator, IMessenger messenger, ILogger logger)
        {
            _importClient = importClient;
            _serviceLocator = serviceLocator;
            _messenger = messenger;
            _logger = logger;
        }

        public void Initialize()
        {
            // This read-only session is used only to find promoters and is disposed before any
            // notification arrives, so each handler opens its own resolution context.
            using (var ctx = _serviceLocator.CreateResolutionContext())
            using (var session = ctx.Resolve<IReadOnlySession>())
            {
                //set up event change notification
                var importPromoters = session.Query<Promoter>().Where(p => p.EventSource == ObriNo.Core.Enums.EventSource.WebCampSite);
                // ToList runs the query while the session is still open; the promoter captured by
                // both lambdas is this instance, loaded from a session that closes when Initialize
                // leaves the using block.
                foreach (var promoter in importPromoters.ToList())
                {
                    // The emitted value is ignored; an event-list change only broadcasts
                    // ExternalEventsChanged for this promoter.
                    _subscriptions.Add(
                        _importClient.RegisterForEventChanges(promoter)
                            .Subscribe(eid => OnEventsChanged(promoter))
                        );

                    // The emitted value is the external event id; eventId is left null, so every
                    // non-deleted local event with that booking id is processed.
                    _subscriptions.Add(
                        _importClient.RegisterForEventCompetitorChanges(promoter)
                            .Subscribe(async eid => await OnEventCompetitorsChanged(promoter, eid))
                        );
                }
            }

            //register for results updates
            _subscriptions.Add(
                _messenger.Register<SessionResultSavedMessage>()
                    .Subscribe(async m => await SendResults(m.EventId))
            );

            // A saved merge result, like a saved session result, republishes the whole event's
            // results, not just the changed session.
            _subscriptions.Add(
                _messenger.Register<MergeResultSavedMessage>()
                    .Subscribe(async m => await SendResults(m.EventId))
            );

            // Event creation also calls SendResults, which returns after one query unless the
            // event's BookingEventSource is WebCampSite.
            _subscriptions.Add(
                _messenger.Register<EventCreated>()
                    .Subscribe(async m => await SendResults(m.EventId))
            );

            // A schedule change can alter which session starts last, and that session's status
            // decides the completed flag that SendResults sends.
            _subscriptions.Add(
                _messenger.Register<EventScheduleChanged>()
                    .Subscribe(async m => await SendResults(m.EventId))
            );
        }

        /// <summary>
        /// Disposes in the order the subscriptions were added, then clears the list so a second
        /// Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
        }

        /// <summary>
        /// Carries only the promoter id, so listeners must reload that promoter's events
        /// themselves; it is also sent after each event commit in OnEventCompetitorsChanged.
        /// </summary>
        private void OnEventsChanged(Promoter promoter)
        {
            _messenger.Send(new ExternalEventsChanged { PromoterId = promoter.Id });
        }

        /// <summary>
        /// Reads everything it needs inside a read-only session, closes it, and only then awaits
        /// the import client, so no session is held across the network call. Any exception,
        /// including one from the queries, is logged here and does not reach the messenger
        /// subscription.
        /// </summary>
        private async Task SendResults(int eventId)
        {
            try
            {
                // Declared outside the using block so the values copied out of the session are
                // still available for the await after the session is disposed.
                Promoter promoter;
                string eventExternalId;
                ImportSessionResult[] importSessionResults;
                RaceStatus raceStatus;
                string resultsUrl;

                using (var ctx = _serviceLocator.CreateResolutionContext())
                using (var session = ctx.Resolve<IReadOnlySession>())
                {
                    // Events from any other booking source are skipped before results are built.
                    if (session.Query<Event>().Where(e => e.Id == eventId).Select(e => e.BookingEventSource).FirstOrDefault() != ObriNo.Core.Enums.EventSource.WebCampSite)
                        return;

                    // BuildEventResults returns the event and its results already shaped as
                    // ImportSessionResult[]; only the promoter, external id, results URL and
                    // results are kept from it.
                    var (evt, sessionResults) = EventQueries.BuildEventResults(session, eventId);
                    promoter = evt.Promoter;
                    eventExternalId = evt.BookingEventId;
                    resultsUrl = evt.GetResultsUrl();
                    importSessionResults = sessionResults;

                    // The status of the session with the latest scheduled start decides whether
                    // the event is complete. If there are no sessions, the default RaceStatus is used.
                    raceStatus = evt.Sessions
                        .Where(s => s.Event.Id == eventId)
                        .OrderByDescending(s => s.ScheduledStartTime)
                        .Select(s => s.Status)
                        .FirstOrDefault();

                }

                // The final flag is true only when the last-scheduled session is Finished or
                // ResultConfirmed; any other status, including the default used when there are no
                // sessions, sends false.
                await _importClient.UpdateEventResults(promoter, eventExternalId, resultsUrl, importSessionResults,
                    raceStatus == RaceStatus.Finished || raceStatus == RaceStatus.ResultConfirmed);
            }
            catch (Exception x)
            {
                _logger.Error($"Failed to send results for event {eventId}", x);
            }
        }
        /// <summary>
        /// Public so a caller can target one event; the filter e.Id == (eventId ?? e.Id) matches
        /// every event with the booking id when eventId is null. For example, with two local events
        /// sharing external id X, both are updated, while eventId 7 limits the update to event 7.
        /// </summary>
        public async Task OnEventCompetitorsChanged(Promoter promoter, string externalEventId, int? eventId = null)
        {
            _logger.Info($"Handling OnEventCompetitorsChanged for externalEvent {externalEventId}, event {eventId}");

            using (var resolutionContext = _serviceLocator.CreateResolutionContext())
            {
                // These collections are declared once and cleared at the start of each event
                // iteration, so the messages sent after each commit cover only that event.
                var changedSessionIds = new HashSet<int>();
                var changedEventCompetitors = new HashSet<EventCompetitor>();
                var sessionChangeNotifications = new List<SessionGridChanged>();
                EventInfo newEventInfo = null;
                // champAdded is not reset per event; once any event adds a championship it stays
                // true for later events in the loop.
                bool champAdded = false;

                List<Event> events;
                using (var session = resolutionContext.Resolve<IReadOnlySession>())
                {
                    // Competitors, their Competitor and RaceClass are eager-fetched so the
                    // BookingLastChange maximum below can be read after this session is closed.
                    events = session.Query<Event>()
                        .FetchMany(e => e.EventCompetitors)
                        .ThenFetch(ec => ec.Competitor)
                        .ThenFetch(c => c.RaceClass)
                        .Where(e => !e.IsDeleted && e.BookingEventId == externalEventId && e.Id == (eventId ?? e.Id))
                        .ToList();
                    // Returns before the import client is called when no local event matches.
                    if (events.Count == 0)
                    {
                        _logger.Info($"Skipping update - event {externalEventId} not found");
                        return;
                    }
                }


                //playback event competitors from import system
                var lastChangeTime = events
                    .Select(e => e.EventCompetitors.Max(x => x.BookingLastChange))
                    .OrderBy(x => x)
                    .FirstOrDefault();
                try
                {
                    // lastChangeTime is the earliest of each event's latest BookingLastChange, so
                    // the request covers changes any event may have missed; events whose maxima
                    // are 10:00 and 12:00 request changes from 10:00. The first event's Date is
                    // used for the whole request.
                    _logger.Info($"Loading changed competitors [promoter: {promoter.Name}, date: {events[0].Date}, from: {lastChangeTime}");
                    // The changed competitors are fetched once and applied to every matching event
                    // in turn.
                    var competitors = await _importClient.FindChangedCompetitors(promoter, externalEventId, events[0].Date, lastChangeTime);
                    _logger.Info($"{competitors.Count()} changes found");

                    var currentEventId = 0;
                    // Collects championship ids across all events in the loop; it is not cleared
                    // per event, so a later EventCompetitorsUpdated carries ids gathered for
                    // earlier events too.
                    var updatedChampionshipIds = new HashSet<int>();

                    // Each event gets its own writable session and transaction, so a commit covers
                    // exactly one event.
                    foreach (var evt in events)
                    {
                        changedSessionIds.Clear();
                        changedEventCompetitors.Clear();
                        sessionChangeNotifications.Clear();
                        newEventInfo = null;
                        using (var nhSession = resolutionContext.Resolve<ISession>())
                        using (var tx = nhSession.BeginTransactionEx())
                        {
                            // The event is reloaded in the writable session so that its changes
                            // are tracked by nhSession and saved on commit.
                            var @event = nhSession.Query<Event>()
                                .FetchMany(e => e.EventCompetitors)
                                .ThenFetch(ec => ec.Competitor)
                                .ThenFetch(c => c.RaceClass)
                                .Where(e => e.Id == evt.Id)
                                .ToList()
                                .FirstOrDefault();

                            // Kept as a mutable list because FindChampForCompetitor appends any
                            // dummy championship it creates, so later competitors of the same
                            // class in this loop reuse it.
                            var champs = nhSession.Query<Event>()
                                .FetchMany(e => e.Championships)
                                .ThenFetchMany(c => c.Competitors)
                                .ThenFetch(c => c.RaceClass)
                                .Where(e => e.Id == evt.Id)
                                .SelectMany(e => e.Championships)
                                .ToList();

                            currentEventId = @event.Id;

                            foreach (var c in competitors)
                            {
                                var changed = false;
                                var createNew = false;
                                // Entries are matched on Competitor.ExternalId against the import
                                // CustomerId; the first match wins.
                                EventCompetitor existing = @event.EventCompetitors.FirstOrDefault(x => x.Competitor.ExternalId == c.CustomerId);

                                if (existing != null)
                                {
                                    // UpdateCompetitor returns false when the booking hash is
                                    // unchanged, so an unchanged entry is neither marked changed
                                    // nor checked for a class move.
                                    if (UpdateCompetitor(existing, c))
                                    {
                                        updatedChampionshipIds.Add(existing.Competitor.Championship.Id);
                                        changed = true;

                                        //check for move to new class
                                        var clsGroup = GetGroupForCompetitor(c.ClassCode, @event, nhSession);
                                        // The test compares RaceClass, not group, so moving
                                        // between two groups of the same class is not handled as a
                                        // move.
                                        if (existing.RaceClass != clsGroup.RaceClass)
                                        {
                                            // The callback adds the new group to every session
                                            // that held the old group; it runs only when no
                                            // championship for the new class existed yet.
                                            var (champ, champAdd) = FindChampForCompetitor(changedSessionIds, nhSession, @event, champs, clsGroup,
                                                () => UpdateSessionGroupsForMovedCompetitor(@event, existing.Group, clsGroup));
                                            champAdded |= champAdd;

                                            updatedChampionshipIds.Add(champ.Id);

                                            existing.Group = clsGroup;
                                            existing.Competitor.RaceClass = clsGroup.RaceClass;
                                            existing.Competitor.Championship = champ;
                                        }

                                        changedEventCompetitors.Add(existing);
                                    }
                                }
                                else
                                {
                                    //always create a dummy champ so that sessions in other classes dont get the competitor added
                                    var group = GetGroupForCompetitor(c.ClassCode, @event, nhSession);
                                    if (group == null)
                                    {
                                        _logger.Warn("Unable to sync competitors.  No default group found");
                                        return;
                                    }

                                    // For a new entry the callback adds the group to the combined
                                    // sessions, again only when a dummy championship has to be
                                    // created.
                                    var (champ, champAdd) = FindChampForCompetitor(changedSessionIds, nhSession, @event, champs, group,
                                        () => UpdateSessionGroupsForNewCompetitor(@event, group));
                                    champAdded |= champAdd;

                                    //look for competitor in this class
                                    bool createNewCompetitor = false;

                                    changed = true;
                                    createNew = true;

                                    // Before creating a new Competitor, it reuses one with the
                                    // same external id from any of the event's championships, not
                                    // only the championship for this class.
                                    var lookup = champs.SelectMany(ch => ch.Competitors).FirstOrDefault(cc => cc.ExternalId == c.CustomerId);
                                    if (lookup != null)
                                    {
                                        existing = @event.AddCompetitor(lookup, @group);
                                        existing.IsRacing = c.SignedOn;
                                    }
                                    else
                                    {
                                        // The new Competitor takes its class and championship from
                                        // the championship just chosen.
                                        var competitor = new Competitor() { RaceClass = champ.RaceClass, Championship = champ };
                                        existing = @event.AddCompetitor(competitor, @group);
                                        existing.IsRacing = c.SignedOn;
                                        createNewCompetitor = true;
                                    }
                                    // The return value is ignored here because createNew already
                                    // marks the entry as changed.
                                    UpdateCompetitor(existing, c);

                                    if (createNewCompetitor)
                                    {
                                        // The Competitor is saved before the EventCompetitor that
                                        // refers to it.
                                        nhSession.Save(existing.Competitor);
                                    }
                                    nhSession.Save(existing);

                                    updatedChampionshipIds.Add(existing.Competitor.Championship.Id);
                                }

                                // Unregistered entries are not placed into sessions; every session
                                // they already appear in is marked changed so its grid is re-sent,
                                // and this runs even when the hash was unchanged.
                                if (c.Unregistered)
                                {
                                    var sessionIds = @event.Sessions
                                        .Where(s => s.RaceCompetitors.Any(rc => rc.EventCompetitorId == existing.Id))
                                        .Select(s => s.Id).ToList();
                                    changedSessionIds.AddRange(sessionIds);
                                }
                                else if (changed)
                                {
                                    // EnsureInSessions returns tuples whose Item1 is a session
                                    // that now includes the entry; the last argument is a callback
                                    // that returns null for every key and kart. LastImportDateTime
                                    // is only updated on this path.
                                    var updatedSessions = @event.EnsureInSessions(existing, null, createNew, null, null, (txMapKey, kart) => null);
                                    changedSessionIds.AddRange(updatedSessions.Select(s => s.Item1.Id));
                                    @event.LastImportDateTime = DateTime.UtcNow;
                                }
                            }

                            // changedEventCompetitors is cleared for each event, so only this
                            // event's entrants are re-checked.
                            if (changedEventCompetitors.Count > 0)
                            {
                                //sync sessions for changed competitors .. this ensures that the group on the racecompetitor matches the eventcompetitor
                                //helpful if a competitor moved an would have been missed by a date check
                                var ids = changedEventCompetitors.Select(ec => ec.Id).ToList();
                                // Session is fetched with each race competitor because the loop
                                // below reads its groups and id.
                                var raceCompetitors = nhSession.Query<RaceCompetitor>()
                                    .Where(rc => ids.Contains(rc.EventCompetitor.Id))
                                    .Fetch(rc => rc.Session)
                                    .ToList();

                                foreach (var rc in raceCompetitors)
                                {
                                    // Adds the entry's current group to a session that lacks it;
                                    // every session of these race competitors is marked changed
                                    // either way.
                                    if (!rc.Session.Groups.Contains(rc.EventCompetitor.Group))
                                    {
                                        rc.Session.AddGroup(rc.EventCompetitor.Group);
                                    }

                                    changedSessionIds.Add(rc.Session.Id);
                                }

                                // The event info is rebuilt only when a championship was added,
                                // and it is sent only after the commit.
                                if (champAdded)
                                {
                                    var classIds = nhSession.GetKartClasses();
                                    newEventInfo = @event.ToEventInfo(classIds);
                                }
                            }


                            if (changedSessionIds.Any())
                            {
                                // The notifications are built before commit, while nhSession is
                                // still open, from the sessions as they now stand;
                                // DependantSessions lists each session's qualifying sessions.
                                var sessions = nhSession.Query<Session>().Where(s => changedSessionIds.Contains(s.Id)).ToList();
                                sessionChangeNotifications.AddRange(
                                    sessions.Select(s => new SessionGridChanged
                                    {
                                        EventId = s.Event.Id,
                                        SessionId = s.Id,
                                        DependantSessions = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                                        SessionCompetitors = s.GridCompetitors.ToCompetitorInfos(s.Event.NumberDisplayMode, true, s.Event.CompetitorType).ToArray()
                                    }));
                            }

                            // Commit happens before any message is sent, so receivers that reload
                            // data see the new state.
                            tx.Commit();
                        }

                        // ExternalEventsChanged is sent for every processed event, even one where
                        // nothing changed.
                        OnEventsChanged(promoter);
                        //only send at this point, so that we've committed any db changes first
                        _messenger.Send(new EventCompetitorsUpdated { EventId = currentEventId, ChampionshipIds = updatedChampionshipIds.ToArray() });

                        // changedSessionIds and sessionChangeNotifications are cleared for each
                        // event, so only this event's entries are sent.
                        foreach (var sessionId in changedSessionIds)
                        {
                            // changedSessionIds is a HashSet, so each session gets one
                            // RaceGridChanged even when several steps added the same id.
                            _messenger.Send(new RaceGridChanged { EventId = currentEventId, SessionId = sessionId });
                        }

                        _logger.Info("Notifying grid changes for sessions [" + string.Join(",", sessionChangeNotifications.Select(n => n.SessionId)) + "]");
                        foreach (var notification in sessionChangeNotifications)
                            _messenger.Send(notification);

                        if (newEventInfo != null)
                        {
                            _messenger.Send(new EventUpdated { EventId = evt.Id, NewEventInfo = newEventInfo });
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any exception here is logged as a warning; events already committed stay
                    // committed, and the remaining events in the loop are not processed.
                    _logger.Warn("Fainled to find changed competitors", x);
                }
            }
        }

        /// <summary>
        /// Looks up the first championship whose RaceClass equals the group's. If none exists it
        /// creates a dummy championship, saves it, attaches it to the event, appends it to champs
        /// and runs updateSessionGroups, adding the returned ids to changedSessionIds; addedChamp
        /// tells the caller that the event info must be rebuilt.
        /// </summary>
        private static (Championship champ, bool addedChamp) FindChampForCompetitor(HashSet<int> changedSessionIds, ISession nhSession, Event @event, List<Championship> champs,
            CompetitorGroup clsGroup, Func<List<int>> updateSessionGroups)
        {
            var addedChamp = false;
            var champ = champs.FirstOrDefault(ch => ch.RaceClass == clsGroup.RaceClass);
            if (champ == null)
            {
                addedChamp = true;
                champ = Championship.CreateDummy(clsGroup.RaceClass);
                nhSession.Save(champ);
                @event.AddChampionships(new[] { champ });
                champs.Add(champ);

                changedSessionIds.AddRange(updateSessionGroups.Invoke());
            }
            return (champ, addedChamp);
        }

        /// <summary>
        /// Returns the id of each session that held the old group and has now had the new group
        /// added to it.
        /// </summary>
        private List<int> UpdateSessionGroupsForMovedCompetitor(Event @event, CompetitorGroup existingGroup, CompetitorGroup newGroup)
        {
            var changedSessionIds = new List<int>();
            //add new group to any sessions containing the existing one
            foreach (var s in @event.Sessions.Where(s => s.Groups.Any(g => g == existingGroup)))
            {
                s.AddGroup(newGroup);
                changedSessionIds.Add(s.Id);
            }

            return changedSessionIds;
        }

        /// <summary>
        /// Considers only sessions with ExpectAllInGroups, grouped by GroupCodes. If all such
        /// sessions share one GroupCodes value, each gets the new group; with two distinct values,
        /// or none, nothing changes. For example, two sessions with the same GroupCodes both get
        /// the group, but one extra session with different codes stops all changes.
        /// </summary>
        private List<int> UpdateSessionGroupsForNewCompetitor(Event @event, CompetitorGroup newGroup)
        {
            var changedSessionIds = new List<int>();

            //add new group to any session containing the equivalent combined group
            var combinedSessions = @event.Sessions.Where(s => s.ExpectAllInGroups)
                .GroupBy(s => s.GroupCodes).Select(g => new { GroupCodes = g.Key, Sessions = g.ToList()}).ToList();

            if (combinedSessions.Count == 1)
            {
                //only take action if there is only 1 combined session in the group
                foreach (var s in combinedSessions.SelectMany(l => l.Sessions))
                {
                    s.AddGroup(newGroup);
                    changedSessionIds.Add(s.Id);
                }
            }

            return changedSessionIds;
        }


        /// <summary>
        /// Tries in order: a group whose ExternalClassId equals the code, a group whose
        /// RaceClass.Code equals it, then a non-archived RaceClass with that code, for which a
        /// default group is created. Otherwise it returns the event's first group, and First throws
        /// if the event has no groups.
        /// </summary>
        private CompetitorGroup GetGroupForCompetitor(string externalClassCode, Event evt, ISession nhSession)
        {
            //lookup group from linked class
            var grp = evt.Groups.Where(g => g.ExternalClassId == externalClassCode).ToList();
            if (grp.Count > 0)
                return grp[0];

            //lookup from event group
            var eventGrp = evt.Groups.Where(g => g.RaceClass.Code == externalClassCode).ToList();
            if (eventGrp.Count > 0)
                return eventGrp[0];

            //lookup raceclass and create event group
            var rcClass = nhSession.Query<RaceClass>().FirstOrDefault(c=> c.Code == externalClassCode && !c.Archived);
            if (rcClass != null)
            {
                // ExternalClassId is set so the next lookup for this code matches in the first
                // step. UseTxMap is true only when the event uses a transponder map and the class
                // is not owner-driver, with a null IsOwnerDriver treated as false.
                var group = new CompetitorGroup
                {
                    RaceClass = rcClass,
                    ShortCode = "",
                    Name = rcClass.Name,
                    ExternalClassId = externalClassCode,
                    IsDefault = true,
                    UseTxMap = evt.UseTransponderMap && !rcClass.IsOwnerDriver.GetValueOrDefault()
                };
                // The group is saved and attached to the event, so it is committed with the rest
                // of this event's transaction.
                nhSession.Save(group);
                evt.AddGroup(group);
                return group;
            }

            return evt.Groups.First();
        }

        /// <summary>
        /// Compares the hash of the incoming entry with the stored BookingHash and returns false on
        /// a match without touching anything. Otherwise it copies the booking fields, stores the
        /// new hash and returns true.
        /// </summary>
        private bool UpdateCompetitor(EventCompetitor existing, ImportEventCompetitor c)
        {
            var newHash = c.GetBookingHash();
            if (existing.BookingHash == newHash)
            {
                _logger.Info($"Skipping update for EventCompetitor {existing.Id} - hash has not changed");
                return false;
            }

            existing.Competitor.ExternalId = c.CustomerId;
            existing.Competitor.WasImported = true;
            existing.Competitor.Name = c.Name;
            existing.Competitor.Number = c.Number;
            existing.Competitor.ResultsNickname = c.ResultsNickname;
            existing.Competitor.HideOnResults = c.HideOnResults;
            existing.Competitor.SubClass = c.SubClass;
            existing.TeamName = c.TeamName;
            existing.ExternalTeamId = c.ExternalTeamId;
            existing.RegistrationOrder = c.RegistrationOrder;
            existing.Competitor.GlobalPrivenexId = c.PrivenexId;
            existing.Competitor.ThirdPartyId = c.ThirdPartyId;

            // IsRacing changes only when Unregistered flips: it becomes false when the entry is
            // withdrawn and true when it is registered again; otherwise the current IsRacing value
            // is kept.
            if (existing.Unregistered != c.Unregistered)
            {
                existing.Unregistered = c.Unregistered;
                if (c.Unregistered)
                {
                    existing.IsRacing = false;
                }
                else
                {
                    existing.IsRacing = true;
                }
            }
            // Nullable fields such as IsNovice, the transponders and MembershipStartDate only
            // overwrite when a value is supplied, whereas LicenseNumber, CountryCode, Chassis and
            // Engine are always overwritten, even with null.
            if (c.IsNovice != null)
                existing.IsNovice = c.IsNovice.Value;
            existing.Competitor.LicenseNumber = c.LicenseNumber;
            if (c.TransponderNumber.HasValue)
            {
                existing.Competitor.PersonalTransponder = c.TransponderNumber.Value;
            }
            if (c.HireTransponder.HasValue)
            {
                existing.HireTransponder = c.HireTransponder.Value;
            }
            existing.IsLateEntry = c.IsLateEntry;
            existing.IsMember = c.IsClubMember;
            if (c.MembershipStartDate.HasValue)
            {
                existing.Competitor.MembershipStartDate = c.MembershipStartDate;
            }
            existing.Competitor.CountryCode = c.CountryCode;

            existing.Chassis = c.Chassis;

            existing.Engine = c.Engine;

            // The driver list is replaced only when a non-empty list arrives; a null or empty list
            // keeps the previous drivers.
            if (c.TeamDriverNames != null && c.TeamDriverNames.Length > 0)
            {
                existing.Drivers = c.TeamDriverNames.Select(d => d.Name).ToList();
            }
            existing.EmailResults = c.EmailResults;
            existing.PrintLaptimes = c.PrintLaptimes;

            // BookingLastChange feeds the lastChangeTime of the next OnEventCompetitorsChanged
            // call, and the stored hash makes an identical later import a no-op.
            existing.BookingLastChange = c.LastChanged;
            existing.BookingHash = newHash;

            return true;
        }
    }
}
