/*
 * Appends the active competitors of a source session to a target session within an event, placing
 * them on the grid after the target's existing competitors. The event and both sessions are loaded
 * in one transaction, and a missing one throws. Each new race competitor is created through the
 * target session, GridLastGenerated is stamped, and the transaction commits. Only after the commit
 * is one CompetitorAdded message sent for each added competitor.
 */
using NHibernate;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core;
using RaceManagement.Core.Model;
using System.Collections.Generic;

namespace ObriNoService.Command
{
    public class CopyCompetitorsFromSessionImpl : CommandImplBase<CopyCompetitorsFromSessionArgs, CopyCompetitorsFromSessionArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public CopyCompetitorsFromSessionImpl(ISession nhSession, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _logger = logger;
        }

        public override CopyCompetitorsFromSessionArgs.Response Execute(CopyCompetitorsFromSessionArgs args)
        {
            Session targetSession;
            int maxGrid;
            Event evt;

            // Holds the newly created target competitors so the notifications after the commit can
            // use their assigned ids.
            List<RaceCompetitor> targetSessionCompetitors = new List<RaceCompetitor>();

            using (var transaction = _nhSession.BeginTransactionEx())
            {
                evt = _nhSession.Get<Event>(args.EventId);
                if (evt == null)
                {
                    throw new System.Exception($"Event {args.EventId} not found");
                }

                var sourceSession = _nhSession.Get<Session>(args.SourceSessionId);
                if (sourceSession == null)
                {
                    throw new System.Exception($"Session {args.SourceSessionId} not found");
                }

                targetSession = _nhSession.Get<Session>(args.TargetSessionId);
                if (targetSession == null)
                {
                    throw new System.Exception($"Session {args.TargetSessionId} not found");
                }

                // Source grid positions, which count from 0, are shifted past the target's highest
                // position. Example: target max 6 gives an offset of 7, so source positions 0, 1
                // and 2 become 7, 8 and 9. An empty target gives an offset of 0.
                maxGrid = targetSession.ActiveRaceCompetitors.Select(x => x.GridPosition).OrderByDescending(x => x).DefaultIfEmpty((short)-1).First() + 1;

                //Get list first as we are now gonna enumerate twice (once to new session other to raise messages) and we dont want to copy the cloned competitors
                targetSessionCompetitors = sourceSession.ActiveRaceCompetitors
                    .OrderBy(x => x.GridPosition)
                    .Select(c => targetSession.AddCompetitor(c.EventCompetitor, (short)(c.GridPosition + maxGrid), c.Qualification, c.QualificationBreakdown, c.Drivers))
                    .ToList();

                // The grid is marked as regenerated, using local time, because new positions were
                // just assigned.
                targetSession.GridLastGenerated = System.DateTime.Now;

                transaction.Commit();
            }

            // One message per added competitor, sent after the commit and carrying the target
            // session's new race competitor id together with the original event competitor's
            // transponder.
            foreach (var raceCompetitor in targetSessionCompetitors)
            {
                _messenger.Send(new CompetitorAdded
                {
                    EventId = evt.Id,
                    SessionId = targetSession.Id,
                    CompetitorId = raceCompetitor.EventCompetitor.Competitor.Id,
                    EventCompetitorId = raceCompetitor.EventCompetitorId,
                    RaceCompetitorId = raceCompetitor.Id,
                    TransponderNumber = raceCompetitor.EventCompetitor.TransponderNumber
                });
            }

            // The response carries no data; success is signalled by returning without an
            // exception.
            return Success(new CopyCompetitorsFromSessionArgs.Response { });
        }
    }
}
