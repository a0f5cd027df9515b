/*
 * Clears the kart assignments of chosen race competitors in a session, but only when the timing
 * engine is not timing that session, and then announces the change. In one transaction it loads
 * the session, clears each matching competitor in one of two ways, and commits. Competitors are
 * cleared by kart number when both the global settings and the event use the transponder map, and
 * by unassigning the kart otherwise. After the commit it sends one message per competitor, in the
 * form that matches the chosen mode and carrying empty kart data. It then sends a single summary
 * message listing every cleared competitor id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using NHibernate;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;

using ObriNo.Core;
using RaceManagement.Timing.Engine.Messages;

namespace ObriNoService.Command
{
    public class ClearAllocatedKartsImpl : CommandImplBase<ClearAllocatedKartsArgs, ClearAllocatedKartsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly RaceManagement.Timing.Engine.ITimingEngine _timingEngine;
        private readonly RaceManagement.Timing.Engine.Model.ITimingSettings _settings;

        public ClearAllocatedKartsImpl(
            ISession nhSession,
            IMessenger messenger,
            RaceManagement.Timing.Engine.ITimingEngine timingEngine,
            RaceManagement.Timing.Engine.Model.ITimingSettings settings
        )
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
            _settings = settings;
        }

        public override ClearAllocatedKartsArgs.Response Execute(ClearAllocatedKartsArgs args)
        {
            // The database is changed only when the engine is not timing this session; for the
            // live race nothing is cleared and an unsuccessful response is returned.
            if (_timingEngine.Race == null || _timingEngine.Race.Id != args.SessionId)
            {
                // Collects only the competitors that were actually cleared, so the messages after
                // the commit refer to them alone; requested ids that are not in the session never
                // get added.
                var raceCompetitors = new List<RaceManagement.Core.Model.RaceCompetitor>();

                using (var transaction = _nhSession.BeginTransactionEx())
                {
                    var session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);

                    if (session == null)
                    {
                        // A missing session returns an unsuccessful response instead of throwing,
                        // and the using block disposes the transaction without committing it.
                        return new ClearAllocatedKartsArgs.Response
                        {
                            Success = false,
                            Error = $"Session {args.SessionId} not found"
                        };
                    }

                    // Only competitors whose id is in args.RaceCompetitorIds are touched. An empty
                    // id list clears nothing but still commits and sends a summary message with an
                    // empty id array.
                    foreach (var raceCompetitor in session.RaceCompetitors.Where(x => args.RaceCompetitorIds.Contains(x.Id)))
                    {
                        // Both flags must be set to use the transponder-map path; the same test
                        // decides the message type below, so the notifications always match the
                        // kind of clearing that was done.
                        if (_settings.UseTransponderMap && session.Event.UseTransponderMap)
                        {
                            session.ClearKartNumber(raceCompetitor, true);
                        }
                        else
                        {
                            session.UnassignKart(raceCompetitor, true);
                        }
                        raceCompetitors.Add(raceCompetitor);
                    }

                    // The commit comes before any message, so listeners that react to the
                    // notifications see the stored state.
                    transaction.Commit();

                    foreach (var raceCompetitor in raceCompetitors)
                    {
                        if (_settings.UseTransponderMap && session.Event.UseTransponderMap)
                        {
                            // An empty KartNumber tells listeners that the competitor no longer
                            // has a mapped kart.
                            _messenger.Send(new TxMappedKartAssigned
                            {
                                SessionId = session.Id,
                                EventCompetitorId = raceCompetitor.EventCompetitor.Id,
                                RaceCompetitorId = raceCompetitor.Id,
                                KartNumber = string.Empty,
                                PersistentAssignment = false
                            });
                        }
                        else
                        {
                            // An empty AssignedKarts array means no karts remain assigned to this
                            // competitor.
                            _messenger.Send(new KartAssignmentMessage
                            {
                                SessionId = args.SessionId,
                                EventCompetitorId = raceCompetitor.EventCompetitor.Id,
                                PersistentAssignment = false,
                                RaceCompetitorId = raceCompetitor.Id,
                                AssignedKarts = new (int, string, string, string, string, int)[0]
                            });
                        }
                    }

                    // The summary message repeats the mode in UseTxMap and lists all cleared ids
                    // in one array, so a listener can refresh once instead of once per competitor.
                    _messenger.Send(new KartAssignmentChangedMessage
                    {
                        SessionId = session.Id,
                        UseTxMap = _settings.UseTransponderMap && session.Event.UseTransponderMap,
                        RaceCompetitorIds = raceCompetitors.Select(rc => rc.Id).ToArray()
                    });
                }
            }
            else
            {
                return new ClearAllocatedKartsArgs.Response
                {
                    Success = false,
                    Error = $"Session {args.SessionId} is currently being timed"
                };
            }

            return Success(new ClearAllocatedKartsArgs.Response());
        }

        public override void Dispose()
        {
            // The injected NHibernate session belongs to this command and is closed when the
            // command is disposed.
            _nhSession.Dispose();
        }
    }
}
