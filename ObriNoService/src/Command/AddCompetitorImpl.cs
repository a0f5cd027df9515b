/*
 * Handles a command that adds a competitor to an event and places it into sessions, all under one
 * static lock. Execute either reuses an existing event competitor or creates a competitor and an
 * event competitor from the arguments. It copies over the optional fields that were supplied, asks
 * the event which sessions need a race competitor, saves those and commits. After the commit, a
 * newly created racing competitor is slotted into already generated heat grids of its race class
 * by AddCompetitorToGrids, in a second transaction. Messages describing each added race competitor
 * and changed grid then go out through the messenger, and the NHibernate session is closed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine;
using Transponder = RaceManagement.Core.Model.Transponder;

namespace ObriNoService.Command
{   
    /// <summary>
    /// Command handler whose Execute runs under a process-wide lock and uses one NHibernate session
    /// for both of its transactions.
    /// </summary>
    public class AddCompetitorImpl : CommandImplBase<AddCompetitorArgs, AddCompetitorArgs.Response>
    {
        /// <summary>
        /// Static, so every instance in the process shares it; adds and heat-grid placements run
        /// one at a time, which keeps the grid-position reads and writes in AddCompetitorToGrids
        /// from interleaving.
        /// </summary>
        private static readonly object _addToGridsLock = new object();
        
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly ITimingEngine _timingEngine;

        public AddCompetitorImpl(
            ISession nhSession
            ,IMessenger messenger
            ,ILogger logger
            ,ITimingEngine timingEngine
            )
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _logger = logger;
            _timingEngine = timingEngine;
        }
        
        /// <summary>
        /// Returns a failed response without saving when a given event competitor id or competitor
        /// id is not found. A null argument leaves the matching field unchanged. Competitor-level
        /// fields are applied only in the new-entry branch, while the event-competitor fields
        /// further down apply in both branches.
        /// </summary>
        public override AddCompetitorArgs.Response Execute(AddCompetitorArgs args)
        {
            lock (_addToGridsLock)
            {
                // Stays null unless one of the sessions returned by EnsureInSessions is the
                // requested session.
                RaceCompetitor raceCompetitor = null; 
                Kart kart = null;
                Competitor competitor;
                // Set only when an event competitor is created here; it gates heat placement after
                // the commit and is passed to EnsureInSessions.
                var competitorNew = false;
                // Each saved (session, race competitor) pair is kept so grid messages can be sent
                // after the transaction commits.
                var ecsToAddToGrids = new List<Tuple<Session, RaceCompetitor>>();
                Event evt;
                EventCompetitor ec;

                using (var trans = _nhSession.BeginTransactionEx())
                {
                    evt = _nhSession.Get<Event>(args.EventId);

                    // An explicitly passed kart takes priority over any kart inferred below.
                    if (args.KartId != null)
                        kart = _nhSession.Get<Kart>(args.KartId.Value);

                    if (args.EventCompetitorId != null)
                    {
                        // Searched in the event's own collection, so an id that belongs to another
                        // event is reported as not found.
                        ec = evt.EventCompetitors.FirstOrDefault(x => x.Id == args.EventCompetitorId.Value);

                        // Returning here leaves the transaction without Commit; nothing has been
                        // saved yet at this point.
                        if (ec == null)
                            return new AddCompetitorArgs.Response()
                                       {
                                           Error = "Unable to find event competitor " + args.EventCompetitorId.Value,
                                           Success = false
                                       };

                        competitor = ec.Competitor;

                        // When karts stay with a competitor across sessions and none was passed
                        // in, its first recorded kart is reused. Failing that, the first
                        // non-archived kart whose number equals the competitor's number is used,
                        // or null if there is none.
                        if (kart == null && evt.RetainKartAcrossSessions)
                        {
                            kart = ec.Karts.Any()
                                     ? ec.Karts.FirstOrDefault()
                                     : _nhSession.QueryOver<Kart>().Where(k => !k.Archived && k.Number == ec.Number)
                                                 .Take(1)
                                                 .SingleOrDefault();
                        }
                    }
                    else
                    {
                        if (args.CompetitorId != null)
                        {                        
                            // An existing competitor still gets a new event competitor below, and
                            // any fields supplied in the arguments overwrite its stored values.
                            competitor = _nhSession.Get<Competitor>(args.CompetitorId.Value);
                            if (competitor == null)
                                return new AddCompetitorArgs.Response()
                                           {
                                               Error = "Unable to find competitor " + args.CompetitorId.Value,
                                               Success = false
                                           };
                        }
                        else
                        {                       
                            // The event's championship for the requested race class is used; if
                            // the event has none, a placeholder championship is created, saved and
                            // attached to the event first.
                            var ch = evt.Championships.FirstOrDefault(x => x.RaceClass.Id == args.RaceClassId);
                            if (ch == null)
                            {
                                ch = Championship.CreateDummy(
                                    _nhSession.Load<RaceClass>(args.RaceClassId)
                                                                     );

                                _nhSession.Save(ch);
                                evt.AddChampionships(new[] { ch });
                            }

                            competitor = new Competitor
                                                 {
                                                     Championship = ch,
                                                     RaceClass = _nhSession.Load<RaceClass>(args.RaceClassId)                                                 
                                                 };
                        }

                        // Null means not supplied, so only provided values overwrite the
                        // competitor.
                        if (args.CompetitorName != null)
                            competitor.Name = args.CompetitorName;

                        if (args.HideOnResults != null)
                            competitor.HideOnResults = args.HideOnResults.Value;

                        if (args.ResultsNickname != null)
                            competitor.ResultsNickname = args.ResultsNickname;

                        if (args.CompetitorNumber != null)
                            competitor.Number = args.CompetitorNumber;

                        if (args.SubClass != null)
                            competitor.SubClass = args.SubClass;

                        if (args.PersonalTx != null)
                            competitor.PersonalTransponder = args.PersonalTx.Value;

                        // Unlike the fields above, these three strings also ignore empty or
                        // whitespace input instead of overwriting with it.
                        if (!string.IsNullOrWhiteSpace(args.LicenseNumber))
                            competitor.LicenseNumber = args.LicenseNumber;

                        if (!string.IsNullOrWhiteSpace(args.ExternalId))
                            competitor.ExternalId = args.ExternalId;

                        if (!string.IsNullOrWhiteSpace(args.ThirdPartyId))
                            competitor.ThirdPartyId = args.ThirdPartyId;

                        if (args.MembershipStartDate != null)
                            competitor.MembershipStartDate = args.MembershipStartDate;

                        if (args.CountryCode != null)
                            competitor.CountryCode = args.CountryCode;

                        _nhSession.Save(competitor);

                        ec = evt.AddCompetitor(competitor, null);

                        if (args.IsRacing != null)
                            ec.IsRacing = args.IsRacing.Value;

                        _nhSession.Save(ec);

                        competitorNew = true;

                        // A kart is attached permanently only when assignment is ByCompetitor and
                        // karts are retained across sessions. Otherwise it is used just for the
                        // session placement below.
                        if (ec != null && kart != null && evt.KartAssignmentType == KartAssignmentType.ByCompetitor &&
                            evt.RetainKartAcrossSessions)
                        {
                            // Karts may be null on a fresh event competitor, so the set is created
                            // on first use.
                            if (ec.Karts == null)
                                ec.Karts = new HashSet<Kart>() { kart };
                            else
                                ec.Karts.Add(kart);
                        }
                    }

                    // Runs for both branches; either path has assigned ec by this point.
                    if (ec != null)
                    {
                        // With a transponder map and retained karts, the kart number follows the
                        // competitor number, e.g. competitor 12 is timed as kart 12.
                        if (evt.UseTransponderMap && evt.RetainKartAcrossSessions)
                            ec.KartNumber = ec.Number;

                        if (args.HireTx != null)
                            ec.HireTransponder = args.HireTx.Value;

                        if (args.IsNovice != null)
                            ec.IsNovice = args.IsNovice.Value;

                        if (args.Chassis != null)
                            ec.Chassis = args.Chassis;

                        if (args.Engine != null)
                            ec.Engine = args.Engine;

                        if (args.TeamName != null)
                            ec.TeamName = args.TeamName;

                        // Team drivers and additional transponders replace any existing list in
                        // full rather than merging, so an empty list clears them.
                        if (args.TeamDrivers != null)
                        {
                            if (ec.Drivers == null)
                                ec.Drivers = new List<string>(args.TeamDrivers);
                            else
                            {
                                ec.Drivers.Clear();
                                ec.Drivers.AddRange(args.TeamDrivers);
                            }

                        }

                        if (args.AdditionalTransponders != null)
                        {
                            var ats = args.AdditionalTransponders.Select(x => new AdditionalTransponder()
                            {
                                Transponder = x.Transponder,
                                Name = x.Name
                            }).ToList();

                            if (ec.AdditionalTransponders == null)
                                ec.AdditionalTransponders = ats;
                            else
                            {
                                ec.AdditionalTransponders.Clear();
                                ec.AdditionalTransponders.AddRange(ats);
                            }

                        }

                        if (args.IsMember != null)
                            ec.IsMember = args.IsMember.Value;

                        if (args.IsLateEntry != null)
                            ec.IsLateEntry = args.IsLateEntry.Value;

                        if (args.RegistrationOrder != null)
                            ec.RegistrationOrder = args.RegistrationOrder;

                        // Zero or negative group ids are ignored, and a group from a different
                        // race class is not applied.
                        if (args.GroupId != null && args.GroupId > 0)
                        {
                            var @group = _nhSession.Get<CompetitorGroup>(args.GroupId.Value);
                            if (@group.RaceClass.Id == ec.RaceClass.Id)
                                ec.Group = @group;
                        }

                        if (args.IneligibleForChampPoints != null)
                            ec.IneligibleForChampPoints = args.IneligibleForChampPoints;

                        if (args.IneligibleForHeatPoints != null)
                            ec.IneligibleForHeatPoints = args.IneligibleForHeatPoints;

                        if (args.EligableForBonusPoints != null)
                            ec.EligableForBonusPoints = args.EligableForBonusPoints.Value;



                        // Resolves the transponder for a kart. With a transponder map, the id
                        // comes from the map entry for the given kart number; otherwise it comes
                        // from the kart itself. The id is then matched against a stored
                        // transponder's Id or LongNumber, and if none matches a new Transponder
                        // built from the id is returned.
                        Func<string, Kart, Transponder> getTx = (string txMapKartNo, Kart k) =>
                        {
                            var txId = evt.UseTransponderMap
                                           ? _nhSession.Query<TransponderMap>()
                                                       .Where(m => m.KartNumber == txMapKartNo)
                                                       .Select(x => x.TransponderId).SingleOrDefault()
                                           : k.TransponderNumber;

                            return _nhSession.Query<Transponder>()
                                             .FirstOrDefault(t => t.Id == txId || t.LongNumber == txId) ??
                                   new Transponder(txId, txId);
                                
                        };

                        // The event decides which sessions the competitor must appear in and
                        // yields a (session, race competitor) pair for each. The current timing
                        // race id is passed along, or null when the timing engine has no race.
                        foreach (var ecToAdd in evt.EnsureInSessions(ec, args.SessionId, competitorNew, kart,
                                                                     _timingEngine.Race?.Id, getTx))
                        {
                            // Each new race competitor is saved inside this transaction so it
                            // commits together with the event competitor.
                            _nhSession.Save(ecToAdd.Item2);

                            ecsToAddToGrids.Add(ecToAdd);

                            // The pair for the requested session supplies the race competitor id
                            // used in the response and the first notice.
                            if (ecToAdd.Item1.Id == args.SessionId)
                                raceCompetitor = ecToAdd.Item2;
                        }

                    }

                    // Commit happens before heat placement and messaging, so those later steps
                    // work on saved data and a failure in them cannot undo the add.
                    trans.Commit();

                }

                // Only competitors created by this call and marked as racing are placed into
                // heats; existing entries are left where they are.
                if (competitorNew && ec.IsRacing)
                    AddCompetitorToGrids(evt, ec);

                // A single notice for the requested session; it reports the kart's transponder
                // when a kart is known, otherwise the event competitor's transponder.
                _messenger.Send(new CompetitorAdded()
                                    {
                                        EventId = args.EventId,
                                        SessionId = args.SessionId,
                                        CompetitorId = competitor.Id,
                                        
                                        EventCompetitorId = ec == null ? 0 : ec.Id,

                                        RaceCompetitorId = raceCompetitor == null ? (int?)null : raceCompetitor.Id,
                                        KartId = kart == null ? (int?)null : kart.Id,

                                        TransponderNumber = kart == null ? ec.TransponderNumber : kart.TransponderNumber
                                    }
                    );

                // Each session touched by EnsureInSessions gets an added notice plus two grid
                // notices: one bare, and one carrying the full grid and the qualifying sessions
                // that grid depends on.
                foreach (var rcTuple in ecsToAddToGrids)
                {
                    _messenger.Send(new CompetitorAdded()
                                        {
                                            EventId = args.EventId,
                                            SessionId = rcTuple.Item1.Id,
                                            CompetitorId = rcTuple.Item2.EventCompetitor.Competitor.Id,
                                            EventCompetitorId = rcTuple.Item2.EventCompetitorId,
                                            RaceCompetitorId = rcTuple.Item2.Id,
                                            KartId = kart == null ? (int?)null : kart.Id,
                                            TransponderNumber = rcTuple.Item2.EventCompetitor.TransponderNumber
                                        }
                        );

                    _messenger.Send(new RaceGridChanged()
                                        {
                                            EventId = args.EventId,
                                            SessionId = rcTuple.Item1.Id
                                        }
                        );

                    _messenger.Send(new SessionGridChanged()
                                        {
                                            EventId = rcTuple.Item1.Event.Id,
                                            SessionId = rcTuple.Item1.Id,
                                            DependantSessions = rcTuple.Item1.QualifyingSessions.Select(x => x.Id).ToArray(),
                                            SessionCompetitors =
                                                rcTuple.Item1.GridCompetitors.ToCompetitorInfos(
                                                    rcTuple.Item1.Event.NumberDisplayMode, true,
                                                    rcTuple.Item1.Event.CompetitorType).ToArray()
                                        }
                        );

                }
                
                // Ids are null when no event competitor, or no race competitor for the requested
                // session, was produced.
                return 
                    Success(new AddCompetitorArgs.Response()
                    {
                        EventCompetitorId = ec?.Id,
                        RaceCompetitorId = raceCompetitor?.Id,
                    });
                
            }
        }

        /// <summary>
        /// Runs in its own transaction after the main one has committed. Any exception is logged
        /// with the competitor's number and name and then swallowed, so the caller still reports
        /// success.
        /// </summary>
        private void AddCompetitorToGrids(Event evt, EventCompetitor ec)
        {
            try
            {
                using (var trans = _nhSession.BeginTransactionEx())
                {
                    Session ses = null;
                    CompetitorGroup cg = null;


                    // Loads the heat sessions of this event that have a group in the competitor's
                    // race class. CacheMode.Refresh makes the loaded state reflect the database
                    // rather than a cached copy.
                    var heats = _nhSession.QueryOver(() => ses)
                                          .JoinAlias(() => ses.Groups, () => cg)
                                          .Where(() => ses.Event.Id == evt.Id)
                                          .And(() => ses.SessionType.Id == SessionTypeEnum.Heat)
                                          .And(() => cg.RaceClass == ec.RaceClass)
                                          .CacheMode(CacheMode.Refresh)
                                          .List();

                    // With no matching heats there is nothing to join, and the method returns
                    // before Commit.
                    if (heats.Count == 0)
                        return;

                    // For the session to be automatically added to, the session must have had its grid generated already i.e. the admin
                    // must have already viewed / amended the grid. This is to prevent a situation where admins are setting up their heats
                    // and to prevent incorrect alignment of competitors to grid positions.
                    if (!heats.All(x => x.ActiveRaceCompetitors.Any()))
                        return;

                    // Skips when the competitor already has a place in any of these heats, so a
                    // repeated call does not add it twice.
                    if (heats.ToList().Where(h => h.ActiveRaceCompetitors.Any(rc => rc.EventCompetitorId == ec.Id)).Any())
                        return;

                    // Counts how many of these heats each event competitor already on the grids
                    // appears in. Example: with three heats where each driver races in two, every
                    // entry gets a count of 2.
                    var grouped = heats.SelectMany(h => h.ActiveRaceCompetitors, (h, rc) => new { Hat = h, RaceCompetitor = rc }).GroupBy(x => x.RaceCompetitor.EventCompetitorId, x => x.RaceCompetitor).Select(g => new { EventCompetitorId = g.Key, Count = g.Count() }).ToList();

                    var heatsAddedTo = new List<Session>();

                    if (grouped.Any())
                    {
                        // Placement happens only when every existing entry appears in the same
                        // number of heats. The new competitor then joins that many heats, picking
                        // those with the fewest active competitors first. With the counts of 2
                        // above, it joins the two smallest of the three heats; mixed counts skip
                        // placement entirely.
                        int lowestHeatPointsCount = grouped.Select(x => x.Count).First();
                        if (grouped.All(x => x.Count == lowestHeatPointsCount))
                        {
                            foreach (var heat in heats.OrderBy(x => x.ActiveRaceCompetitors.Count).Take(lowestHeatPointsCount))
                            {
                                var added = false;
                                // Walks the grid from the back, looking for the rearmost racer the
                                // competitor may follow. The heat must not have started, and a
                                // grid split by class needs a racer of the same class. A
                                // non-novice may only go behind a non-novice, while a novice may
                                // go behind anyone. The new competitor takes that racer's position
                                // plus one.
                                var racers = heat.ActiveRaceCompetitors.OrderBy(x => x.GridPosition).ToList();
                                for (int i = racers.Count - 1; !added && i > 0; i--)
                                {
                                    var pos = racers[i];
                                    bool classCheckOK = !heat.SplitGridByClass || pos.RaceClassId == ec.RaceClass.Id;
                                    if (heat.Status == RaceStatus.NotStarted && classCheckOK)
                                    {
                                        if (ec.IsNovice || !pos.IsNovice)
                                        {
                                            _nhSession.Save(heat.AddCompetitor(ec, (short)(pos.GridPosition + 1), string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>()));
                                            heatsAddedTo.Add(heat);
                                            added = true;
                                        }
                                    }
                                }

                                // If no slot qualified, the competitor is appended after the
                                // highest grid position, or at position 0 on an empty grid. This
                                // placement is not recorded in heatsAddedTo.
                                if (!added)
                                    _nhSession.Save(
                                        heat.AddCompetitor(ec, (short)(racers.Count == 0 ? 0 : racers.Max(x => x.GridPosition) + 1), string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>()));

                                // Marks the heat's grid as generated now.
                                heat.GridLastGenerated = DateTime.Now;
                            }
                        }

                        if (heatsAddedTo.Any())
                        {
                            // Heat numbers are positions in Number order starting at 1, not the
                            // stored Number. Example: heats numbered 4, 7 and 9 map to 1, 2 and 3,
                            // so joining the last two reports [2, 3].
                            var heatNumber = 1;
                            var heatNumbers = heats.OrderBy(x => x.Number).ToDictionary(x => x.Id, x => heatNumber++);

                            _messenger.Send(new CompetitorAddedToHeats
                                                {
                                                    CompetitorId = ec.Competitor.Id,
                                                    EventId = evt.Id,
                                                    EventCompetitorId = ec.Id,
                                                    CompetitorNumber = ec.Number,
                                                    CompetitorName = ec.Name,
                                                    RaceClassId = ec.RaceClass.Id,
                                                    RaceClassCode = ec.RaceClass.Code,
                                                    HeatNumbers = heatsAddedTo.Select(x => heatNumbers[x.Id]).OrderBy(x => x).ToArray()
                                                }
                                            );

                            // Grid notices go out for every matching heat, not only for the heats
                            // that were joined.
                            foreach (var heat in heats)
                            {
                                _messenger.Send(new RaceGridChanged
                                                    {
                                                        EventId = heat.Event.Id,
                                                        SessionId = heat.Id
                                                    }
                                                );

                                _messenger.Send(new SessionGridChanged()
                                                    {
                                                        EventId = heat.Event.Id,
                                                        SessionId = heat.Id,
                                                        DependantSessions = heat.QualifyingSessions.Select(x => x.Id).ToArray(),
                                                        SessionCompetitors =
                                                            heat.GridCompetitors.ToCompetitorInfos(
                                                                heat.Event.NumberDisplayMode, true, heat.Event.CompetitorType).ToArray()
                                                    }
                                                );
                            }
                        }
                    }

                    // The messages above are sent before this commit, inside the try block.
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error adding {0} {1} to grids", ec.Number, ec.Name), ex);
            }
        }

        /// <summary>
        /// The command owns the NHibernate session it was given and disposes of it along with
        /// itself.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
