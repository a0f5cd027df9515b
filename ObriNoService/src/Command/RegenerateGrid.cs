/*
 * Rebuilds the grid for a session and for the sessions generated from it, then notifies listeners
 * and returns the requested session's grid. Inside one transaction, the session's grid type builds
 * new races. A session builder then builds qualifications from the whole event, applies them to
 * those races, and creates the sessions. Messages are sent only after the commit, once per
 * distinct session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class RegenerateGrid : CommandBase<RegenerateGridArgs, RegenerateGridArgs.Response, RegenerateGridImpl>
    {
        public override string Name => RegenerateGridArgs.Command;
    }

    public class RegenerateGridImpl : CommandImplBase<RegenerateGridArgs, RegenerateGridArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public RegenerateGridImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RegenerateGridArgs.Response Execute(RegenerateGridArgs args)
        {
            var sessions = new List<Session>();
            Event evt;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var session = _nhSession.Get<Session>(args.SessionId);
                // The event is kept outside the transaction so that the response can use its
                // display settings at the end.
                evt = session.Event;

                var newRaces = session.GridType.BuildRaces(session);
                var builder = session.GridType.CreateSessionBuilder(session, session.GridTiebreak, session.GridOption);
                // Only Item1 of the builder's qualification result is used.
                var qualifications = builder.BuildQualifications(session.Event).Item1;

                builder.ApplyQualifications(qualifications, newRaces);

                // The races are passed to CreateSessions in reverse of the order in which
                // BuildRaces returned them.
                sessions.AddRange(builder.CreateSessions(session.Event, newRaces.AsEnumerable().Reverse().ToList()));

                // The generation time is stamped on every created session only when at least one
                // of them has an active race competitor. If all are empty, GridLastGenerated is
                // left unchanged. DateTime.Now is local time, not UTC.
                if (sessions.Any(s => s.ActiveRaceCompetitors.Any()))
                {
                    foreach (var s in sessions)
                        s.GridLastGenerated = DateTime.Now;
                }
                tx.Commit();
            }

            // Distinct drops a session that the builder returned more than once, so each session
            // gets one RaceGridChanged and one SessionGridChanged.
            sessions.Distinct().ForEach(s =>
                {
                    _messenger.Send(new RaceGridChanged { EventId = s.Event.Id, SessionId = s.Id });
                    _messenger.Send(new SessionGridChanged
                        {
                            EventId = s.Event.Id,
                            SessionId = s.Id,
                            DependantSessions = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                            SessionCompetitors = s.GridCompetitors.ToCompetitorInfos(s.Event.NumberDisplayMode, true, s.Event.CompetitorType).ToArray()
                        });
                });

            // Only created sessions whose id equals the requested id contribute competitors, so if
            // none matches, the response carries an empty list.
            var competitors = sessions.Distinct().Where(s => s.Id == args.SessionId).SelectMany(s => s.GridCompetitors).ToList();

            return Success(new RegenerateGridArgs.Response { Competitors = competitors.ToCompetitorInfos(evt.NumberDisplayMode, true, evt.CompetitorType).ToArray() });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
