/*
 * Overwrites a stored merge with the full settings in the request and notifies every event linked
 * to the merge. Inside one transaction it sets the scalar fields and the merge type, and it sets
 * up to three tiebreaks. It rebuilds the point schemes and brings the qualifying sessions and
 * merges in line with the requested ids. It then recomputes the linked events and updates the
 * group boundary. The MergeUpdated messages are sent only after the commit, one for each linked
 * event.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using System.Linq;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class UpdateMerge : CommandBase<UpdateMergeArgs, UpdateMergeArgs.Response, UpdateMergeImpl>
    {
        public override string Name => UpdateMergeArgs.Command;
    }

    public class UpdateMergeImpl : CommandImplBase<UpdateMergeArgs, UpdateMergeArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateMergeImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateMergeArgs.Response Execute(UpdateMergeArgs args)
        {
            // Declared outside the using block so its Events can be read for the notifications
            // after the transaction ends.
            Merge merge;
            using (ITransaction transaction = _nhSession.BeginTransactionEx())
            {
                merge = _nhSession.Get<Merge>(args.MergeId);
                if (merge == null)
                {
                    throw new Exception($"Merge {args.MergeId} not found");
                }

                merge.Name = args.MergeName;
                merge.ChampRound = args.ChampRound;
                merge.ChampSessionTypeCode = args.ChampSessionTypeCode;
                merge.SessionsToCount = args.SessionsToCount;
                merge.MergeOption = args.MergeOption;
                // Get returns null for an unknown id, so an unknown merge type id leaves the merge
                // with no type rather than failing.
                merge.MergeType = _nhSession.Get<MergeTypeBase>(args.MergeTypeId);
                var mergeTiebreak = _nhSession.Get<MergeTiebreakBase>(args.MergeTiebreakId);
                // An existing tiebreak object is updated in place, and a new one is created only
                // when the merge has none yet.
                if (merge.MergeTiebreak == null)
                {
                    merge.MergeTiebreak = new MergeTiebreak
                    {
                        Tiebreak = mergeTiebreak,
                        ApplyTo = args.TiebreakApplication
                    };
                }
                else
                {
                    merge.MergeTiebreak.Tiebreak = mergeTiebreak;
                    merge.MergeTiebreak.ApplyTo = args.TiebreakApplication;
                }

                // A null second tiebreak id removes any existing second tiebreak.
                if (args.MergeTiebreak2Id != null)
                {
                    var mergeTiebreak2 = _nhSession.Get<MergeTiebreakBase>(args.MergeTiebreak2Id);
                    if (merge.MergeTiebreak2 == null)
                    {
                        merge.MergeTiebreak2 = new MergeTiebreak
                        {
                            Tiebreak = mergeTiebreak2,
                            ApplyTo = args.Tiebreak2Application
                        };
                    }
                    else
                    {
                        merge.MergeTiebreak2.Tiebreak = mergeTiebreak2;
                        merge.MergeTiebreak2.ApplyTo = args.Tiebreak2Application;
                    }
                }
                else
                {
                    merge.MergeTiebreak2 = null;
                }

                // The third tiebreak is kept only when a second is also given. A third id sent
                // without a second clears the third tiebreak.
                if (args.MergeTiebreak2Id != null && args.MergeTiebreak3Id != null)
                {
                    var mergeTiebreak3 = _nhSession.Get<MergeTiebreakBase>(args.MergeTiebreak3Id);
                    if (merge.MergeTiebreak3 == null)
                    {
                        merge.MergeTiebreak3 = new MergeTiebreak
                        {
                            Tiebreak = mergeTiebreak3,
                            ApplyTo = args.Tiebreak3Application
                        };
                    }
                    else
                    {
                        merge.MergeTiebreak3.Tiebreak = mergeTiebreak3;
                        merge.MergeTiebreak3.ApplyTo = args.Tiebreak3Application;
                    }
                }
                else
                {
                    merge.MergeTiebreak3 = null;
                }

                merge.MergeOn = args.MergeOn;
                merge.SplitResultsBySubClass = args.ResultsBySubClass;
                merge.SplitResultsByClass = args.ResultsByClass;
                merge.BreakdownOption = args.BreakdownOption;
                merge.PublishAsLeaderboard = args.PublishAsLeaderboard;
                merge.PlaceNonStartersAtBack = args.PlaceNonStartersAtBack;

                // update point schemes
                merge.PointSchemes.Clear();
                
                foreach (PointsSchemeBase pointScheme in _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(x => x.Id).IsIn(args.HeatPointSchemeIds).List())
                {
                    merge.PointSchemes.Add(new SessionPointScheme { PointSchemeType = PointSchemeType.HeatPointScheme, PointScheme = pointScheme});
                }

                foreach (PointsSchemeBase pointScheme in _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(x => x.Id).IsIn(args.ChampPointSchemeIds).List())
                {
                    merge.PointSchemes.Add(new SessionPointScheme { PointSchemeType = PointSchemeType.ChampPointScheme, PointScheme = pointScheme});
                }
                
                // update qualifying sessions
                foreach (Session qualifyingSession in merge.QualifyingSessions.Where(s => !args.QualifyingSessionIds.Any(x => s.Id == x)).ToList())
                {
                    merge.RemoveQualifyingSession(qualifyingSession);
                }

                // Only ids not already linked are loaded and added. For example, with 1 and 2
                // linked and 2 and 3 requested, 1 is removed above and only 3 is queried.
                var qualifyingSessionIds = args.QualifyingSessionIds.Except(merge.QualifyingSessions.Select(x => x.Id)).ToList();

                foreach (Session session in _nhSession.QueryOver<Session>().WhereRestrictionOn(x => x.Id).IsIn(qualifyingSessionIds).List())
                {
                    merge.AddQualifyingSession(session);
                }

                // update qualifying merges
                foreach (Merge qualifyingMerge in merge.QualifyingMerges.Where(s => !args.QualifyingMergeIds.Any(x => s.Id == x)).ToList())
                {
                    merge.RemoveQualifyingMerge(qualifyingMerge);
                }

                // Events are collected from the qualifying sessions and the kept qualifying
                // merges, without duplicates. New qualifying merges are added below, and their
                // events with them.
                List<Event> events = merge.QualifyingSessions.Select(s => s.Event).Concat(merge.QualifyingMerges.SelectMany(m => m.Events)).Distinct().ToList();
                // EventId adds the merge's own event when it is positive and the qualifying links
                // do not already bring it in.
                if (args.EventId > 0 && !events.Any(e => e.Id == args.EventId))
                {
                    events.Add(_nhSession.Get<Event>(args.EventId));
                }
                // The event list is replaced, not merged, so events that came only from removed
                // sessions or merges drop out.
                merge.Events.Clear();
                merge.Events.AddRange(events);
                
                var qualifyingMergeIds = args.QualifyingMergeIds.Except(merge.QualifyingMerges.Select(x => x.Id)).ToList();

                // Merges added here bring their events in directly, with no check for events
                // already in the list.
                foreach (Merge mgExisting in _nhSession.QueryOver<Merge>().WhereRestrictionOn(x => x.Id).IsIn(qualifyingMergeIds).List())
                {
                    merge.AddQualifyingMerge(mgExisting);
                    merge.Events.AddRange(mgExisting.Events);
                }

                // update boundary
                if (merge.MultiEvent)
                {
                    merge.ClassFilter = new List<int>(args.GroupFilter ?? new int[0]);
                    merge.ClearGroups();
                }
                else if (args.GroupFilter != null && args.GroupFilter.Length > 0)
                {
                    // remove non qualified groups and add other groups
                    var groups = _nhSession.QueryOver<CompetitorGroup>().WhereRestrictionOn(g=>g.Id).IsIn(args.GroupFilter).List();
                    
                    // Groups outside the filter are removed first. Every group found for the
                    // filter ids is then passed to AddGroup.
                    foreach (CompetitorGroup group in merge.Groups.Where(x => !args.GroupFilter.Contains(x.Id)).ToList())
                    {
                        merge.RemoveGroup(group);
                    }

                    foreach (CompetitorGroup group in groups)
                    {
                        merge.AddGroup(group);
                    }
                }

                merge.HasQualifyingGroups = args.HasQualifyingGroups;
                merge.NumberOfGroups = args.NumberOfGroups;
                merge.DefaultBestLaptimeOption = args.DefaultBestLaptimeOption;
                transaction.Commit();
            }

            // Merge.Events is read after commit, so each notified event reflects the saved links.
            foreach (var ev in merge.Events)
            {
                _messenger.Send(new MergeUpdated{EventId = ev.Id, MergeId = args.MergeId});
            }
            
            return Success(new UpdateMergeArgs.Response());
        }
        
        /// <summary>
        /// Disposes the session this command owns, then runs the base clean-up.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
