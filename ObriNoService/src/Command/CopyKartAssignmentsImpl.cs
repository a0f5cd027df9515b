/*
 * Copies kart assignments from one session (FromSessionId) to another (SessionId), pairing race
 * competitors that belong to the same event competitor. If the target is the race held by the
 * timing engine, rows are read in a short transaction used only for reading, and each pairing is
 * then handed to the engine. Otherwise the stored session entities are changed in a transaction,
 * and notifications are sent after the commit. UseTransponderMap chooses between copying kart
 * numbers through the transponder map and copying kart entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Messages;

namespace ObriNoService.Command
{
    public class CopyKartAssignmentsImpl : CommandImplBase<CopyKartAssignmentsArgs, CopyKartAssignmentsArgs.Response>
    {
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public CopyKartAssignmentsImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
            _logger = logger;
        }

        /// <summary>
        /// Returns an empty success response in both paths. In the stored path, a missing session
        /// raises an exception instead.
        /// </summary>
        public override CopyKartAssignmentsArgs.Response Execute(CopyKartAssignmentsArgs args)
        {
            // Filled only in the stored path, where it drives the per-competitor notifications and
            // the final change message.
            var assignments = new List<RaceCompetitor>();

            // A target session that matches the timing engine's race goes through the engine
            // instead of being written directly to the database.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                if (args.UseTransponderMap)
                {
                    // fromCompetitors rows are [race competitor id, event competitor id, kart
                    // number]. toCompetitors maps an event competitor id to a target race
                    // competitor id.
                    IList<object[]> fromCompetitors;
                    Dictionary<int, int> toCompetitors;
                    using (var tx = _nhSession.BeginTransactionEx())
                    {
                        Session qs = null;
                        RaceCompetitor qrc = null;
                        // Source race competitors flagged Removed are left out of the rows.
                        fromCompetitors = _nhSession.QueryOver(() => qs)
                            .JoinAlias(() => qs.RaceCompetitors, () => qrc)
                            .Where(() => qs.Id == args.FromSessionId)
                            .And(() => qrc.Removed == false)
                            .SelectList(list => list
                                .Select(() => qrc.Id)
                                .Select(() => qrc.EventCompetitor.Id)
                                .Select(() => qrc.KartNumber))
                            .List<object[]>();

                        // Groups target race competitors by event competitor. If one event
                        // competitor has several non-removed entries, for example race competitors
                        // 40 and 41 for event competitor 7, ToDictionary keeps the first returned,
                        // so 7 maps to 40.
                        var ecToCompetitorId = _nhSession.QueryOver(() => qs)
                            .JoinAlias(() => qs.RaceCompetitors, () => qrc)
                            .Where(() => qs.Id == args.SessionId)
                            .And(() => qrc.Removed == false)
                            .SelectList(list => list
                                .Select(() => qrc.EventCompetitor.Id)
                                .Select(() => qrc.Id))
                            .List<object[]>()
                            .ToLookup(x => (int) x[0], x => (int) x[1]);

                        toCompetitors = ecToCompetitorId
                            .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                        // The commit closes the transaction before the engine calls below, so the
                        // engine work runs outside it.
                        tx.Commit();
                    }

                    foreach (var fromCompetitor in fromCompetitors)
                    {
                        var ecId = (int) fromCompetitor[1];
                        var fromKartNumber = (string)fromCompetitor[2];

                        // A source competitor whose event competitor has no entry in the target
                        // session is skipped without error.
                        if (toCompetitors.TryGetValue(ecId, out var toCompetitorId))
                        {
                            _timingEngine.AssignKartFromTxMap(args.SessionId, toCompetitorId, fromKartNumber);
                        }
                    }
                }
                else
                {
                    Dictionary<int, int[]> fromCompetitors;
                    Dictionary<int, int> toCompetitors;
                    using (var tx = _nhSession.BeginTransactionEx())
                    {
                        Session qs = null;
                        RaceCompetitor qrc = null;
                        Kart qk = null;
                        // Produces one row per kart joined to each source race competitor not
                        // marked KartUnassigned, then groups the rows by event competitor. Rows
                        // (rc 5, ec 12, kart 3) and (rc 5, ec 12, kart 7) become 12 → [3, 7].
                        // Because JoinAlias uses an inner join by default, competitors without
                        // karts produce no rows.
                        fromCompetitors = _nhSession.QueryOver(() => qs)
                            .JoinAlias(() => qs.RaceCompetitors, () => qrc)
                            .JoinAlias(() => qrc.Karts, () => qk)
                            .Where(() => qs.Id == args.FromSessionId &&
                                         !qrc.KartUnassigned)
                            .SelectList(list => list
                                .Select(() => qrc.Id)
                                .Select(() => qrc.EventCompetitor.Id)
                                .Select(() => qk.Id))
                            .List<object[]>()
                            .ToLookup(x => (int) x[1], x => (int) x[2])
                            .ToDictionary(x => x.Key, x => x.ToArray());

                        var ecToCompetitorId = _nhSession.QueryOver(() => qs)
                            .JoinAlias(() => qs.RaceCompetitors, () => qrc)
                            .Where(() => qs.Id == args.SessionId)
                            .And(() => qrc.Removed == false)
                            .SelectList(list => list
                                .Select(() => qrc.EventCompetitor.Id)
                                .Select(() => qrc.Id))
                            .List<object[]>()
                            .ToLookup(x => (int) x[0], x => (int) x[1]);

                        toCompetitors = ecToCompetitorId
                            .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                        tx.Commit();
                    }

                    foreach (var fromCompetitor in fromCompetitors)
                    {
                        var ecId = fromCompetitor.Key;
                        var assignedKartIds = fromCompetitor.Value;

                        if (toCompetitors.TryGetValue(ecId, out var toCompetitorId))
                        {
                            // The whole kart id array of the source competitor is passed, so
                            // several karts per competitor carry over in this path.
                            _timingEngine.AddCompetitorKartMapping(toCompetitorId, assignedKartIds);
                        }
                    }
                }
            }
            else
            {
                // In the stored path, both sessions are loaded and each must exist. Otherwise an
                // exception aborts the command before any change is made.
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var session = _nhSession.Get<Session>(args.SessionId);
                    if (session == null)
                        throw new Exception($"Session {args.SessionId} not found");
                    var fromSession = _nhSession.Get<Session>(args.FromSessionId);
                    if (fromSession == null)
                        throw new Exception($"Session {args.FromSessionId} not found");

                    if (args.UseTransponderMap)
                    {
                        // Only active, non-kart competitors with a non-blank kart number are
                        // copied. The target is the first active competitor in the target session
                        // with the same event competitor.
                        foreach (var fromCompetitor in fromSession.ActiveRaceCompetitors.Where(c =>
                            !c.IsKartCompetitor && !string.IsNullOrWhiteSpace(c.KartNumber)))
                        {
                            var toCompetitor = session.ActiveRaceCompetitors.FirstOrDefault(x =>
                                x.EventCompetitor.Id == fromCompetitor.EventCompetitor.Id);
                            if (toCompetitor != null)
                            {
                                toCompetitor.SetKartNumber(fromCompetitor.KartNumber, false);
                                assignments.Add(toCompetitor);
                                // Update registers the changed competitor with the session, and
                                // the change is written when the transaction commits.
                                _nhSession.Update(toCompetitor);
                            }
                        }
                    }
                    else
                    {
                        // Competitors with KartUnassigned set or with no karts are skipped. Only
                        // the first kart of each source competitor is assigned, through the target
                        // session's AssignKart.
                        foreach (var fromCompetitor in fromSession.ActiveRaceCompetitors.Where(c =>
                            !c.IsKartCompetitor &&
                            !c.KartUnassigned &&
                            c.Karts.Any()))
                        {
                            var toCompetitor = session.ActiveRaceCompetitors.FirstOrDefault(x =>
                                x.EventCompetitor.Id == fromCompetitor.EventCompetitor.Id);
                            if (toCompetitor != null)
                            {
                                session.AssignKart(toCompetitor, fromCompetitor.Karts.First());
                                assignments.Add(toCompetitor);
                                _nhSession.Update(toCompetitor);
                            }
                        }
                    }

                    tx.Commit();
                }
                // Notifications go out only after the commit, so none are sent if Commit throws.
                // Each assigned competitor gets one message of the type that matches the chosen
                // mode, marked as not persistent.
                if (args.UseTransponderMap)
                {
                    foreach (var competitor in assignments)
                    {
                        _messenger.Send(new TxMappedKartAssigned()
                        {
                            SessionId = args.SessionId,
                            EventCompetitorId = competitor.EventCompetitor.Id,
                            PersistentAssignment = false,
                            RaceCompetitorId = competitor.Id,
                            KartNumber = competitor.KartNumber
                        });
                    }
                }
                else
                {
                    foreach (var competitor in assignments)
                    {
                        _messenger.Send(new KartAssignmentMessage()
                        {
                            SessionId = args.SessionId,
                            EventCompetitorId = competitor.EventCompetitor.Id,
                            PersistentAssignment = false,
                            RaceCompetitorId = competitor.Id,
                            AssignedKarts = competitor.Karts.Select(k => (k.Id, k.Number, k.Name, k.NumberFgColour, k.NumberBgColour, k.TransponderNumber)).ToArray()
                        });
                    }
                }
                // Sent even when nothing was assigned, in which case RaceCompetitorIds is an empty
                // array.
                _messenger.Send(new KartAssignmentChangedMessage()
                {
                    SessionId = args.SessionId,
                    UseTxMap = args.UseTransponderMap,
                    RaceCompetitorIds = assignments.Select(rc => rc.Id).ToArray(),
                });
            }
            return Success(new CopyKartAssignmentsArgs.Response());
        }
    }
}
