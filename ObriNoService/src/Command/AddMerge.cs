/*
 * Builds and saves a new Merge for an event from many arguments: a merge type, up to three
 * tiebreaks, qualifying sessions and merges, heat and championship point schemes, and an optional
 * group filter. Every referenced entity is loaded by id inside one transaction. Any required
 * entity that is missing throws before the commit. The set of events the merge covers grows from
 * the requested event to every event behind its qualifying sessions and merges. After commit, the
 * generated id is announced in a MergeAdded message and returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class AddMerge : CommandBase<
        AddMergeArgs,
        AddMergeArgs.Response,
        AddMergeImpl
    >
    {
        public override string Name => AddMergeArgs.Command;
    }

    public class AddMergeImpl
        : CommandImplBase<AddMergeArgs, AddMergeArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddMergeImpl(
            ISession nhSession,
            IMessenger messenger
        )
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddMergeArgs.Response Execute(AddMergeArgs args)
        {
            // The id is captured inside the transaction so it can be used after the using block,
            // for both the message and the response.
            int newMergeId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var evnt = _nhSession.Get<Event>(args.EventId);
                if (evnt == null)
                    throw new Exception($"Event {args.EventId} not found");
                var mergeType = _nhSession.Get<RaceManagement.Core.Model.MergeTypes.MergeTypeBase>(args.MergeTypeId);
                if (mergeType == null)
                    throw new Exception($"MergeType {args.MergeTypeId} not found");
                // The first tiebreak is mandatory. The second and third are looked up only when
                // their ids are supplied.
                var mergeTiebreak =
                    _nhSession.Get<RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreakBase>(args.MergeTiebreakId);
                if (mergeTiebreak == null)
                    throw new Exception($"MergeTiebreak {args.MergeTiebreakId} not found");
                // The merge starts with status NoResult and only the requested event. Every other
                // scalar field is copied from the arguments as given.
                var avm = new Merge
                {
                    Events = new HashSet<Event> { evnt },
                    Name = args.MergeName,
                    MergeType = mergeType,
                    MergeTiebreak = new RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreak
                    {
                        Tiebreak = mergeTiebreak,
                        ApplyTo = args.TiebreakApplication
                    },
                    Status = MergeStatus.NoResult,
                    MergeOption = args.MergeOption,
                    SessionsToCount = args.SessionsToCount,
                    ChampRound = args.ChampRound,
                    ChampSessionTypeCode = args.ChampSessionTypeCode,
                    MergeOn = args.MergeOn,
                    SplitResultsBySubClass = args.ResultsBySubClass,
                    SplitResultsByClass = args.ResultsByClass,
                    BreakdownOption = args.BreakdownOption,
                    PublishAsLeaderboard = args.PublishAsLeaderboard,
                    PlaceNonStartersAtBack = args.PlaceNonStartersAtBack,
                    MultiEvent = args.MultiEvent
                };
                // A supplied id that resolves to no row throws, exactly as it does for the first
                // tiebreak.
                if (args.MergeTiebreak2Id != null)
                {
                    var mergeTiebreak2 =
                        _nhSession.Get<RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreakBase>(args.MergeTiebreak2Id);
                    if (mergeTiebreak2 == null)
                        throw new Exception($"MergeTiebreak {args.MergeTiebreak2Id} not found");
                    avm.MergeTiebreak2 = new RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreak
                    {
                        Tiebreak = mergeTiebreak2,
                        ApplyTo = args.Tiebreak2Application
                    };
                }
                if (args.MergeTiebreak3Id != null)
                {
                    var mergeTiebreak3 =
                        _nhSession.Get<RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreakBase>(args.MergeTiebreak3Id);
                    if (mergeTiebreak3 == null)
                        throw new Exception($"MergeTiebreak {args.MergeTiebreak3Id} not found");
                    avm.MergeTiebreak3 = new RaceManagement.Core.Model.MergeTiebreaks.MergeTiebreak
                    {
                        Tiebreak = mergeTiebreak3,
                        ApplyTo = args.Tiebreak3Application
                    };
                }

                // Session ids that match nothing are skipped without error. Only sessions that are
                // found are added as qualifiers.
                var sessions = _nhSession.QueryOver<Session>()
                    .WhereRestrictionOn(x => x.Id).IsIn(args.QualifyingSessionIds)
                    .List();

                foreach (var s in sessions)
                {
                    avm.AddQualifyingSession(s);
                }

                var mergeQualifyingList = _nhSession.QueryOver<Merge>()
                    .WhereRestrictionOn(x => x.Id).IsIn(args.QualifyingMergeIds)
                    .List();

                foreach (var m in mergeQualifyingList)
                {
                    avm.AddQualifyingMerge(m);
                }

                // Example: for event 7, a qualifying session from event 7 and a qualifying merge
                // covering events 7 and 9 give the list 7, 9 after Distinct. Because Events was
                // created as a HashSet, the 7 already present is not added twice.
                var events = avm.QualifyingSessions.Select(s => s.Event).Concat(
                    avm.QualifyingMerges.SelectMany(m => m.Events)).Distinct().ToList();
                avm.Events.AddRange(events);

                // Heat and championship schemes are fetched in separate queries and tagged with
                // their own PointSchemeType. Ids that match nothing are skipped.
                var heatPointSchemes = _nhSession.QueryOver<PointsSchemeBase>()
                    .WhereRestrictionOn(x => x.Id).IsIn(args.HeatPointSchemeIds)
                    .List();

                foreach (var p in heatPointSchemes)
                {
                    avm.PointSchemes.Add(new SessionPointScheme
                    {
                        PointSchemeType = PointSchemeType.Heat,
                        PointScheme = p,
                    });
                }

                var champPointSchemes = _nhSession.QueryOver<PointsSchemeBase>()
                    .WhereRestrictionOn(x => x.Id).IsIn(args.ChampPointSchemeIds)
                    .List();

                foreach (var p in champPointSchemes)
                {
                    avm.PointSchemes.Add(new SessionPointScheme
                    {
                        PointSchemeType = PointSchemeType.Championship,
                        PointScheme = p,
                    });
                }

                // For a multi-event merge, the group ids are kept as a plain class filter list,
                // which is empty when no filter is given, and all groups are cleared.
                if (args.MultiEvent)
                {
                    avm.ClassFilter = new System.Collections.Generic.List<int>(args.GroupFilter ?? new int[] { });
                    avm.ClearGroups();
                }
                else if (args.GroupFilter != null && args.GroupFilter.Length > 0)
                {
                    // For a single-event merge with a non-empty filter, the class filter is
                    // emptied and the filter ids are resolved to CompetitorGroup entities instead.
                    // With no filter, neither the class filter nor the groups are touched.
                    avm.ClassFilter = new System.Collections.Generic.List<int>();
                    var groups = _nhSession.QueryOver<CompetitorGroup>()
                        .WhereRestrictionOn(g => g.Id).IsIn(args.GroupFilter)
                        .List();
                    // Any group the merge holds that is not among the resolved ones is removed
                    // first. Every resolved group is then passed to AddGroup.
                    var removeGroup = avm.Groups.Where(x => !groups.Any(cg => cg.Id == x.Id)).ToList();
                    foreach (var group in removeGroup)
                    {
                        avm.RemoveGroup(group);
                    }

                    foreach (var group in groups)
                    {
                        avm.AddGroup(group);
                    }
                }

                avm.HasQualifyingGroups = args.HasQualifyingGroups;
                avm.NumberOfGroups = args.NumberOfGroups;
                avm.DefaultBestLaptimeOption = args.DefaultBestLaptimeOption;

                // Save assigns the id that is read back once the transaction has committed.
                _nhSession.Save(avm);
                tx.Commit();
                newMergeId = avm.Id;
            }

            _messenger.Send(new MergeAdded
            {
                EventId = args.EventId,
                MergeId = newMergeId
            });

            return Success(new AddMergeArgs.Response
            {
                NewMergeId = newMergeId
            });
        }

        /// <summary>
        /// The injected NHibernate session is disposed along with the implementation, before the
        /// base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
