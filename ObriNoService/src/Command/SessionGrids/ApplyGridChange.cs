/*
 * Applies an edited grid to a stored session. Within a transaction, each active competitor found
 * in the request gets its grid position, qualification and qualification breakdown copied, and
 * each active competitor absent from the request is removed from the session. After commit, three
 * messages announce that the session, the race grid and the session grid changed. The last message
 * carries the ids of the session's qualifying sessions and the resulting grid competitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using ObriNo.Core;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;

namespace ObriNoService.Command.SessionGrids
{
    public class ApplyGridChange : CommandBase<ApplyGridChangeArgs, ApplyGridChangeArgs.Response, ApplyGridChangeImpl>
    {
        public override string Name => ApplyGridChangeArgs.Command;
    }
    
    public class ApplyGridChangeImpl : CommandImplBase<ApplyGridChangeArgs, ApplyGridChangeArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public ApplyGridChangeImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override ApplyGridChangeArgs.Response Execute(ApplyGridChangeArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var session = _nhSession.Get<Session>(args.SessionId);
                // A missing session throws before any competitor is changed.
                if (session == null) throw new Exception($"Session {args.SessionId} not found");

                foreach (var raceCompetitor in session.ActiveRaceCompetitors)
                {
                    // Entries are matched by race competitor id. Request entries that match no
                    // active competitor are ignored, so this command never adds competitors. If
                    // ids are duplicated, the first entry wins.
                    var c = args.SessionCompetitors.FirstOrDefault(c => c.RaceCompetitorId == raceCompetitor.Id);

                    if (c != null)
                    {
                        // The grid position is narrowed to short when stored on the entity.
                        raceCompetitor.GridPosition = (short)c.GridPosition;
                        raceCompetitor.Qualification = c.Qualification;
                        // The breakdown is copied into a new list, so the entity does not hold the
                        // request's collection.
                        raceCompetitor.QualificationBreakdown = new List<string>(c.QualificationBreakdown);
                    }
                    else
                    {
                        session.RemoveCompetitor(raceCompetitor);
                    }
                }

                transaction.Commit();

                // Notify clients that this session changed.
                _messenger.Send(new SessionUpdated {SessionId = session.Id, EventId = session.Event.Id});
                // Messages go out only after a successful commit. If the commit throws, no
                // notification is sent.
                _messenger.Send(new RaceGridChanged { EventId = session.Event.Id, SessionId = session.Id });
                _messenger.Send(new SessionGridChanged
                {
                    EventId = session.Event.Id,
                    SessionId = session.Id,
                    DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray()
                });
            }

            return Success(new ApplyGridChangeArgs.Response());
        }
    }
}
