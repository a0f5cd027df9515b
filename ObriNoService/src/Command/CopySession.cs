/*
 * Creates a new session in an event by copying an existing session. It applies the requested name,
 * start time and duration, and resets the status to not started. It can also copy competitors and
 * their kart assignments. Everything is written in one transaction, and a SessionAdded
 * notification with the new Id is sent after it commits.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class CopySession : CommandBase<CopySessionArgs, CopySessionArgs.Response, CopySessionImpl>
    {
        public override string Name => CopySessionArgs.Command;
    }
    public class CopySessionImpl : CommandImplBase<CopySessionArgs, CopySessionArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public CopySessionImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override CopySessionArgs.Response Execute(CopySessionArgs args)
        {
            Session session;
            using (var t = _nhSession.BeginTransactionEx())
            {
                var ev = _nhSession.Get<Event>(args.EventId);
                // Neither the event nor the source session is checked for null before use.
                var session1 = _nhSession.Get<Session>(args.IdOfSessionToCopy);
                SessionDuration.TryParse(args.Duration, out var duration);
                session = session1.Copy();
                session.Name = args.SessionName;
                // Numbering continues after the event's highest session number, for example 1, 2,
                // 4 gives 5; an event with no sessions starts at 1.
                session.Number = ev.Sessions.Any() ? ev.Sessions.Max(s=>s.Number) + 1 : 1;
                session.ScheduledStartTime = args.StartTime;
                session.Duration = duration;
                session.Status = RaceStatus.NotStarted;

                if (args.CopyCopmetitors)
                {
                    // Only active competitors linked to an event competitor are copied; each keeps
                    // its grid position.
                    foreach (var competitor in session1.ActiveRaceCompetitors.Where(c=>c.EventCompetitor != null))
                    {
                        var newC = session.AddCompetitor( competitor.EventCompetitor, competitor.GridPosition, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>() );
                        // Karts are copied only when requested and only for competitors not marked
                        // kart-unassigned.
                        if (args.CopyKartAssignment && !competitor.KartUnassigned)
                        {
                            foreach (var kart in competitor.Karts)
                            {
                                // The third argument is true when the source competitor had more
                                // than one kart.
                                newC.AssignKarts(kart, false, competitor.Karts.Count > 1);
                            }
                        }

                    }

                    // The grid timestamp is set only when competitors were copied.
                    session.GridLastGenerated = DateTime.Now;
                }
                
                ev.AddSession(session);
                t.Commit();
            }

            // Sent after the transaction is committed, so the new session has been written before
            // listeners are told.
            _messenger.Send(new SessionAdded
            {
                EventId = args.EventId,
                SessionId = session.Id
            });

            return Success(new CopySessionArgs.Response
            {
                NewSessionId = session.Id
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
