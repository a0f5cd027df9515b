/*
 * Adds a batch of event competitors to an existing session's grid, placing them after the highest
 * grid position already in use, and then announces the change. Inside one transaction the event
 * and session are loaded, the competitors are fetched by id and appended through the session, and
 * the grid timestamp is set before commit. Only after the commit does it send one CompetitorAdded
 * message per new entrant, followed by two grid-changed notifications, so listeners never see
 * uncommitted rows. A missing event or session throws before the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;

namespace ObriNoService.Command
{
    public class AddCompetitorsToSession : CommandBase<
        AddCompetitorsToSessionArgs,
        AddCompetitorsToSessionArgs.Response,
        AddCompetitorsToSessionImpl
    >
    {
        public override string Name => AddCompetitorsToSessionArgs.Command;
    }

    public class AddCompetitorsToSessionImpl
        : CommandImplBase<AddCompetitorsToSessionArgs, AddCompetitorsToSessionArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;


        public AddCompetitorsToSessionImpl(ISession nhSession, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _logger = logger;
        }

        public override AddCompetitorsToSessionArgs.Response Execute(AddCompetitorsToSessionArgs args)
        {
            // These are declared outside the using block so that the messages sent after commit
            // can read the new entrants, the session and the event.
            var newRaceCompetitors = new List<RaceManagement.Core.Model.RaceCompetitor>();
            RaceManagement.Core.Model.Session ses;
            short maxGridPosition;
            RaceManagement.Core.Model.Event evnt;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                evnt = _nhSession.Get<RaceManagement.Core.Model.Event>(args.EventId);
                if (evnt == null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                ses = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);
                if (ses == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // The session came from Get, so NHibernate tracks it. This flag and the grid
                // timestamp below are written when the transaction commits, without an explicit
                // Save.
                ses.ExpectAllInGroups = false;

                // Ids with no matching row are absent from the result, and duplicate ids yield one
                // row each. The number of entrants added can therefore be smaller than the number
                // of ids requested.
                var eventCompetitors = _nhSession.QueryOver<RaceManagement.Core.Model.EventCompetitor>()
                    .WhereRestrictionOn(x => x.Id).IsIn(args.EventCompetitorIds)
                    .List();

                // The highest grid position among active entrants, or -1 when there are none.
                maxGridPosition = ses.ActiveRaceCompetitors
                    .Select(x => x.GridPosition)
                    .OrderByDescending(x => x)
                    .DefaultIfEmpty((short)-1)
                    .First();

                // The pre-increment raises the value before handing it to each entrant. With
                // a highest position of 5 and three entrants, the positions are 6, 7 and 8. On an
                // empty grid they are 0, 1 and 2. Because the short is not checked, it would wrap
                // past 32767.
                newRaceCompetitors = eventCompetitors.Select(c =>
                    ses.AddCompetitor(c, ++maxGridPosition, "", Enumerable.Empty<string>(), Enumerable.Empty<string>())
                ).ToList();

                // The grid timestamp uses local time, not UTC.
                ses.GridLastGenerated = DateTime.Now;
                tx.Commit();
            }

            // This loop runs after commit. Each new entrant supplies its own id plus the
            // competitor, event competitor and transponder taken from its EventCompetitor.
            foreach (var newRaceCompetitor in newRaceCompetitors)
            {
                _messenger.Send(new CompetitorAdded
                {
                    EventId = evnt.Id,
                    SessionId = ses.Id,
                    CompetitorId = newRaceCompetitor.EventCompetitor.Competitor.Id,
                    EventCompetitorId = newRaceCompetitor.EventCompetitor.Id,
                    RaceCompetitorId = newRaceCompetitor.Id,
                    TransponderNumber = newRaceCompetitor.EventCompetitor.TransponderNumber
                });
            }

            // RaceGridChanged carries only the event and session ids.
            _messenger.Send(new RaceGridChanged
            {
                EventId = evnt.Id,
                SessionId = ses.Id
            });

            // SessionGridChanged carries a full snapshot of the session's grid, built from
            // GridCompetitors with karts assumed present and an empty list of dependant sessions.
            _messenger.Send(new SessionGridChanged
            {
                EventId = evnt.Id,
                SessionId = ses.Id,
                DependantSessions = Array.Empty<int>(),
                SessionCompetitors = ses.GridCompetitors.ToCompetitorInfos(
                        evnt.NumberDisplayMode,
                        hasKarts: true,
                        evnt.CompetitorType)
                    .ToArray()
            });

            return Success(new AddCompetitorsToSessionArgs.Response());
        }
    }
}
