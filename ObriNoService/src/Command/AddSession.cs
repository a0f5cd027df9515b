/*
 * Creates a race session for an existing event from an AddSessionArgs request and returns the new
 * session id. AddSessionImpl.Execute opens one NHibernate transaction and fills a SessionBuilder
 * from the arguments and from entities looked up by id. It builds the session against the event,
 * then sets the print, sync and result tiebreak fields directly on the built session. It may also
 * seed competitors, then renumbers the event's sessions and saves. Only after the transaction
 * block ends does it publish a SessionAdded notification, so an exception thrown earlier sends no
 * message. AddSession binds the command name to this implementation.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using Castle.Core;
using NHibernate;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using Model = RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Tiebreaks;

namespace ObriNoService.Command
{
    public class AddSession : CommandBase<AddSessionArgs, AddSessionArgs.Response, AddSessionImpl>
    {
        public override string Name => AddSessionArgs.Command;
    }

    public class AddSessionImpl : CommandImplBase<AddSessionArgs, AddSessionArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddSessionImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddSessionArgs.Response Execute(AddSessionArgs args)
        {
            int sessionId;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                // Get returns null for an unknown id, and the check below turns that into an
                // exception before anything is built or saved.
                var evt = _nhSession.Get<Model.Event>(args.EventId);

                if (evt == null)
                {
                    throw new System.Exception(string.Format("Event {0} not found", args.EventId));
                }

                var builder = new Model.SessionBuilder();
                // Get for the session type yields null on an unknown id, while Load for the track
                // returns a proxy that NHibernate only resolves when it is first used.
                builder.WithName(args.SessionName)
                    .WithStartTime(args.StartTime)
                    .WithType(_nhSession.Get<Model.SessionTypes.SessionTypeBase>(args.SessionTypeId))
                    .WithTrack(_nhSession.Load<RaceManagement.Core.Model.Track>(args.TrackId))
                    .WithPublishLiveResults(args.PublishResults);
                if (args.ChampRound != null) builder.WithChampRound(args.ChampRound.Value);
                // A duration that does not parse is skipped silently, and WithDuration is simply
                // not called; UpdateRunDuration throws in the same case.
                if (SessionDuration.TryParse(args.Duration, out var duration))
                {
                    builder.WithDuration(duration);
                }
                if (args.ExpectAllInGroups != null && args.ExpectAllInGroups.Value) builder.ExpectAllInGroup();
                if (args.AutoAssignTx != null && args.AutoAssignTx.Value) builder.AutoAssignTx();

                // Schemes are fetched in one IN query, and ids with no matching row add nothing.
                // The builder receives the schemes in the order the query returns them, not the
                // order of the ids.
                if (args.PointSchemeIds != null && args.PointSchemeIds.Length > 0)
                {
                    var ps = _nhSession.QueryOver<Model.PointsSchemeBase>().WhereRestrictionOn(x => x.Id).IsIn(args.PointSchemeIds).List();
                    foreach (var p in ps)
                    {
                        builder.WithHeatPoints(p, args.SplitHeatPointsByClass);
                    }
                }
                if (args.ChampPointSchemeIds != null && args.ChampPointSchemeIds.Length > 0)
                {
                    var ps = _nhSession.QueryOver<Model.PointsSchemeBase>().WhereRestrictionOn(x => x.Id).IsIn(args.ChampPointSchemeIds).List();
                    foreach (var p in ps)
                    {
                        builder.WithChampPoints(p, args.SplitChampPointsByClass);
                    }
                }

                // When no groups are given and the event has exactly one group, that group is
                // used. When the event has several groups and none are given, WithGroups is not
                // called at all.
                var groupIds = args.GroupIds ?? new int[0];
                if (groupIds.Length == 0 && evt.Groups.Count() == 1)
                {
                    groupIds = evt.Groups.Select(g => g.Id).Take(1).ToArray();
                }
                if (groupIds.Length > 0) builder.WithGroups(groupIds.Select(g => _nhSession.Load<Model.CompetitorGroup>(g)));
                // A null GridTypeInfo passes a null grid type explicitly and skips every
                // grid-specific setting below.
                if(args.GridTypeInfo == null)
                {
                    builder.WithGridType(null);
                }
                else
                {
                    builder.WithGridType(_nhSession.Load<RaceManagement.Core.Model.Grids.GridTypeBase>(args.GridTypeInfo.GridTypeId));
                    // This branch sets the merge and the qualifying groups, then passes the
                    // merge's groups to WithGroups after any groups set above. It skips the
                    // tiebreak, repechage, reverse, class split and qualifier settings of the
                    // other branch.
                    if (args.GridTypeInfo.GridTypeId == 5)
                    {
                        // Dual Qualifier
                        var merge = _nhSession.Get<Model.Merge>(args.MergeId);
                        builder.WithMerge(merge);
                        builder.WithQualifyingGroups(args.QualifyingGroups);

                        builder.WithGroups(merge.Groups);
                    }
                    else
                    {
                        // An id of zero or below means no tiebreak is set.
                        if (args.GridTypeInfo.GridTiebreakId > 0)
                        {
                            builder.WithTiebreak(_nhSession.Load<Model.Tiebreaks.GridTiebreakBase>(args.GridTypeInfo.GridTiebreakId));
                        }

                        // A repechage needs a positive session id, and a null NumberToPromote
                        // becomes 0.
                        if (args.GridTypeInfo.RepechargeSessionId > 0)
                        {
                            builder.WithRepechage(_nhSession.Load<RaceManagement.Core.Model.Session>(args.GridTypeInfo.RepechargeSessionId), args.GridTypeInfo.NumberToPromote ?? 0);
                        }

                        if (args.GridTypeInfo.QualifyingSessionIds != null)
                        {
                            // The Select is lazy, so each Get runs when the builder enumerates the
                            // sequence, not here. Unknown ids yield null elements.
                            builder.WithHeats(args.GridTypeInfo.QualifyingSessionIds.Select(qs => _nhSession.Get<Model.Session>(qs)));
                        }

                        builder.WithReverseSettings(args.GridTypeInfo.IncludeDnfInReverseGrids,
                            args.GridTypeInfo.IncludeDnsInReverseGrids,
                            args.GridTypeInfo.IncludeDsqInReverseGrids);
                        builder.WithReverseTop(args.GridTypeInfo.ReverseTop);
                        if (args.SplitGridByClass) builder.SplitGridByClass();
                        if (args.SplitGridBySubClass) builder.SplitGridBySubClass();
                        // FromPosition is one-based and becomes a zero-based skip count clamped at
                        // 0. Example: FromPosition 3 and ToPosition 10 give startpos 2, 8
                        // qualifiers and a skip of 2. A null FromPosition gives startpos 0,
                        // ToPosition qualifiers and no WithSkipFirst call. Without ToPosition
                        // neither call is made.
                        if (args.GridTypeInfo.ToPosition.HasValue)
                        {
                            short startpos = (short)(args.GridTypeInfo.FromPosition == null ? 0 : System.Math.Max(0, args.GridTypeInfo.FromPosition.Value - 1));
                            builder.WithNumberOfQualifiers((short)(args.GridTypeInfo.ToPosition.Value - startpos));
                            if (args.GridTypeInfo.FromPosition != null) builder.WithSkipFirst(startpos);
                        }
                        builder.WithCompetitorFilter(args.GridTypeInfo.SelectEveryNthDriver, args.GridTypeInfo.SelectOffset);
                        builder.WithGridOption(args.GridTypeInfo.GridOption);
                    }
                }

                // The fields assigned after Build are set on the built session itself rather than
                // through the builder.
                var session = builder.Build(evt);
                session.NumGridsToPrint = args.NumGridsToPrint;
                session.NumResultsToPrint = args.NumResultsToPrint;
                session.NumCompetitorResultsToPrint = args.NumCompetitorResultsToPrint;
                session.IntermediateResultInterval = args.IntermediateResultInterval;
                session.ChampionshipSessionType = args.ChampionshipSessionType;
                session.FirstTimedLapNumber = args.FirstTimedLapNumber;
                // A null sync id leaves the link null; otherwise Load attaches a proxy of the
                // referenced session.
                session.SyncGridsWithSession = args.SyncGridsWithSessionId == null ? null : _nhSession.Load<Model.Session>(args.SyncGridsWithSessionId.Value);
                session.SyncKartAssignmentsWithSession = args.SyncKartAssignmentsWithSessionId == null ? null : _nhSession.Load<Model.Session>(args.SyncKartAssignmentsWithSessionId.Value);
                session.HideUnknownTxpOnResult = args.HideUnknownTxpOnResult;
                session.SeparateResultByClass = args.SeparateResultByClass;
                session.NumberOfLapsToCountForAverageLapTime = args.NumberOfLapsToCountForAverageLapTime;
                session.ResultTiebreak1 = args.ResultTiebreak1Id == null ? null : _nhSession.Load<GridTiebreakBase>(args.ResultTiebreak1Id);
                session.ResultTiebreak2 = args.ResultTiebreak2Id == null ? null : _nhSession.Load<GridTiebreakBase>(args.ResultTiebreak2Id);
                session.ResultTiebreak3 = args.ResultTiebreak3Id == null ? null : _nhSession.Load<GridTiebreakBase>(args.ResultTiebreak3Id);

                // Seeds the session with racing, non-kart competitors. When the event has a single
                // group every such competitor is added; otherwise only those whose group is among
                // the session's groups. Each competitor gets the current ActiveRaceCompetitors
                // count as its position value, plus empty strings and arrays for the other
                // arguments. GridLastGenerated is then stamped with local time.
                if (session.ExpectAllInGroups)
                {
                    foreach (var c in evt.EventCompetitors
                        .Where(c => c.IsRacing
                            && !c.Competitor.IsKart.IsTrue()
                            && (evt.Groups.Count() == 1 || session.Groups.Any(g => g.Id == c.Group.Id)))
                        )
                    {
                        session.AddCompetitor(c, (short)session.ActiveRaceCompetitors.Count, "", new string[] {}, new string[] {});
                    }

                    session.GridLastGenerated = System.DateTime.Now;
                }

                // reorder the sessions when a new one is added
                int seqNo = 1;
                // Numbers restart at 1 and follow ScheduledStartTime, with the previous Number
                // breaking ties between equal start times. Example: sessions at 09:00 with Number
                // 2, 09:00 with Number 1 and 08:00 become 3, 2 and 1.
                foreach (var session1 in evt.Sessions.OrderBy(x => x.ScheduledStartTime).ThenBy(x => x.Number))
                {
                    session1.Number = seqNo++;
                }

                _nhSession.Save(session);
                transaction.Commit();

                // Id is read after Save and Commit, so it carries the persisted id that is
                // returned and sent in the notification.
                sessionId = session.Id;
            }

            // This is sent outside the transaction block, so it only goes out after a successful
            // commit.
            _messenger.Send(new Contracts.Notification.SessionAdded
            {
                EventId = args.EventId,
                SessionId = sessionId
            });

            return Success(new AddSessionArgs.Response { NewSessionId = sessionId });
        }

        /// <summary>
        /// Disposes the injected NHibernate session before the base class cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
