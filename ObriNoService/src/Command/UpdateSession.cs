/*
 * Applies an edit to one race session inside a single NHibernate transaction, then sends change
 * notifications once the commit has succeeded. UpdateSession exposes the command under its name,
 * and UpdateSessionImpl does the work through an injected ISession and IMessenger. Execute copies
 * the plain fields, then rebuilds point schemes, groups, grid and qualifying settings. It then
 * renumbers the event's sessions and may add missing competitors to the grid. Flags and ids needed
 * for the messages are captured inside the transaction so they can be used after it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command entry point whose Name is taken from UpdateSessionArgs.Command; the work itself is
    /// done by UpdateSessionImpl.
    /// </summary>
    public class UpdateSession : CommandBase<UpdateSessionArgs, UpdateSessionArgs.Response, UpdateSessionImpl>
    {
        public override string Name
        {
            get { return UpdateSessionArgs.Command; }
        }
        
    }

    /// <summary>
    /// Holds the NHibernate session for its whole life and disposes it in Dispose, so one instance
    /// serves one unit of work.
    /// </summary>
    public class UpdateSessionImpl : CommandImplBase<UpdateSessionArgs, UpdateSessionArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        
        public UpdateSessionImpl(ISession nhSession,
            IMessenger messenger
            )
        {
            _nhSession = nhSession;
            _messenger = messenger;

        }

        /// <summary>
        /// Returns a success response with no payload; a missing session is reported by throwing,
        /// not through the response.
        /// </summary>
        public override UpdateSessionArgs.Response Execute(UpdateSessionArgs args)
        {
            // Set only when the caller explicitly passes ExpectAllInGroups as true, not when it is
            // left null.
            var hasGenerateGridBeenSet = false;
            var groupAdded = false;
            int eventId;
            bool hasScheduleChanged, hasNameChanged, provisionalScheduleEvent;
                
            // Collects the RaceCompetitor rows created by the grid fill step below, so a
            // CompetitorAdded message can be sent for each after commit.
            var removedCompetitors = new List<RaceCompetitor>();
            using( var tx = _nhSession.BeginTransactionEx() )
            {                
                // Get returns null for an unknown id, so the check below throws before anything
                // changes; the transaction is then left uncommitted.
                var ses = _nhSession.Get<Session>( args.SessionId );

                if (ses == null)
                {
                    throw new Exception(string.Format("Session {0} not found", args.SessionId));
                }
                
                // Captured here because the session entity is not read again after the transaction
                // scope ends.
                eventId = ses.Event.Id;
                hasNameChanged = ses.Name != args.SessionName;
                hasScheduleChanged = ses.ScheduledStartTime != args.StartTime;
                ses.Name = args.SessionName;
                ses.ScheduledStartTime = args.StartTime;
                // Load gives a proxy for the id without reading the row, so an unknown track or
                // session type id only shows up when the proxy is used or flushed.
                ses.Track = _nhSession.Load<Track>( args.TrackId );
                ses.SessionType = _nhSession.Load<SessionTypeBase>( args.SessionTypeId );
                ses.NumGridsToPrint = args.NumGridsToPrint;
                ses.NumResultsToPrint = args.NumResultsToPrint;
                ses.NumCompetitorResultsToPrint = args.NumCompetitorResultsToPrint;
                ses.IntermediateResultInterval = args.IntermediateResultInterval;
                ses.ChampRound = args.ChampRound;
                ses.SplitGridPointsByClass = args.SplitHeatPointsByClass;
                ses.SplitPointsByClass = args.SplitChampPointsByClass;
                ses.PublishLiveResults = args.PublishResults;
                ses.ChampionshipSessionType = args.ChampionshipSessionType;
                ses.FirstTimedLapNumber = args.FirstTimedLapNumber;
                ses.SyncGridsWithSession = args.SyncGridsWithSessionId == null ? null : _nhSession.Load<Session>( args.SyncGridsWithSessionId.Value );
                ses.SyncKartAssignmentsWithSession = args.SyncKartAssignmentsWithSessionId == null ? null : _nhSession.Load<Session>( args.SyncKartAssignmentsWithSessionId.Value );
                ses.HideUnknownTxpOnResult = args.HideUnknownTxpOnResult;
                ses.SeparateResultByClass = args.SeparateResultByClass;
                ses.NumberOfLapsToCountForAverageLapTime = args.NumberOfLapsToCountForAverageLapTime;
                ses.ResultTiebreak1 = args.ResultTiebreak1Id == null ? null : _nhSession.Load<GridTiebreakBase>( args.ResultTiebreak1Id );
                ses.ResultTiebreak2 = args.ResultTiebreak2Id == null ? null : _nhSession.Load<GridTiebreakBase>( args.ResultTiebreak2Id );
                ses.ResultTiebreak3 = args.ResultTiebreak3Id == null ? null : _nhSession.Load<GridTiebreakBase>( args.ResultTiebreak3Id );

                // Null means keep the current value; only an explicit true or false is written.
                if (args.ExpectAllInGroups != null)
                {
                    hasGenerateGridBeenSet = args.ExpectAllInGroups.Value;
                    ses.ExpectAllInGroups = args.ExpectAllInGroups.Value;
                }

                if (args.AutoAssignTx != null)
                {
                    ses.AutoAssignTx = args.AutoAssignTx.Value;
                }

                // Point schemes are always rebuilt from scratch, with heat schemes first and then
                // championship schemes; if both id arrays are null or empty, the session ends with
                // none. Ids not found by the IsIn query are skipped.
                ses.PointSchemes.Clear();
                if( args.PointSchemeIds != null && args.PointSchemeIds.Length > 0 )
                {
                    foreach( var ps in _nhSession.QueryOver<PointsSchemeBase>()
                                                 .WhereRestrictionOn( x => x.Id )
                                                 .IsIn( args.PointSchemeIds )
                                                 .List() )
                    {
                        ses.PointSchemes.Add(new SessionPointScheme(){ PointSchemeType = PointSchemeType.Heat, PointScheme = ps } );
                    }
                }
                
                if (args.ChampPointSchemeIds != null && args.ChampPointSchemeIds.Length > 0)
                {
                    foreach (var ps in _nhSession.QueryOver<PointsSchemeBase>()
                        .WhereRestrictionOn(x => x.Id)
                        .IsIn(args.ChampPointSchemeIds)
                        .List())
                    {
                        ses.PointSchemes.Add(new SessionPointScheme(){PointSchemeType = PointSchemeType.Championship, PointScheme = ps });
                    }
                }

                int[] groupIds;
                // Group ids come from the merge when MergeId is positive, and an unknown merge
                // gives an empty list; otherwise the caller's GroupIds are used and may be null.
                if( args.MergeId > 0 )
                {
                    var merge = _nhSession.Get< Merge >( args.MergeId );
                    if( merge != null )
                    {
                        groupIds = merge.Groups.Select( g => g.Id ).ToArray();
                    }
                    else
                    {
                        groupIds = new int[ 0 ];
                    }
                }
                else
                {
                    groupIds = args.GroupIds;
                }

                // An empty list on an event with exactly one group means that group. A null list
                // skips this step and the next block, so existing groups stay as they are.
                if( groupIds?.Length == 0 &&
                    ses.Event.Groups.Count() == 1 )
                {
                    groupIds = ses.Event.Groups.Select( g => g.Id ).ToArray();
                }
                
                // Syncs session groups to the list: ids not yet on the session are added, and
                // groups not in the list are removed. An empty list on a multi-group event leaves
                // the groups untouched.
                if( groupIds?.Length > 0 )
                {
                    // add groups
                    var groupIdsToAdd = groupIds.Where( id => !ses.Groups.Any( g => g.Id == id ) );
                    foreach( var newGroupId in groupIdsToAdd )
                    {
                        var populatedGroup = _nhSession.Load<CompetitorGroup>( newGroupId );
                        if( populatedGroup != null )
                        {
                            ses.AddGroup( populatedGroup );
                            groupAdded = true;
                        }
                    }

                    // remove groups
                    var groupsToRemove = ses.Groups
                                            .Where( g => !groupIds.Contains( g.Id ) )
                                            .ToList();
                    // Materialised with ToList above, so removing while looping does not change
                    // the sequence being walked.
                    foreach( var grpToRemove in groupsToRemove )
                    {
                        ses.RemoveGroup( grpToRemove );
                    }
                }

                // With no grid info, the grid type is cleared but the generation settings below it
                // are left as stored; only the class splits are copied.
                if( args.GridTypeInfo == null )
                {
                    // NULL - probably happens for non-racing sessions so don't change generate info
                    ses.GridType = null;
                    ses.SplitGridByClass = args.SplitGridByClass;
                    ses.SplitGridBySubClass = args.SplitGridBySubClass;
                }
                else
                {
                    // Grid type id 5 takes its own path, using the session's merge as the single
                    // qualifying merge and dropping all qualifying sessions.
                    if (args.GridTypeInfo.GridTypeId == 5)
                    {
                        ses.GridType = _nhSession.Load<GridTypeBase>(args.GridTypeInfo.GridTypeId);
                        ses.QualifyingMerges.Clear();
                        ses.QualifyingMerges.Add(_nhSession.Get<Merge>(args.MergeId));
                        ses.QualifyingSessions.Clear();
                        ses.MergeQualifyingGroups = args.QualifyingGroups;
                        ses.AllCompetitorsQualify = args.GridTypeInfo.AllQualify;
                        // Provisional values that the assignments further down in this branch
                        // overwrite.
                        ses.NumberToSkip = 0;
                        ses.AutomaticQualifiers = args.GridTypeInfo.ToPosition != null
                            ? (short)( args.GridTypeInfo.ToPosition - args.GridTypeInfo.FromPosition ).GetValueOrDefault()
                            : (short?) null;
                        ses.SelectEveryNthDriver = null;
                        ses.SelectOffset = null;
                        ses.SplitGridByClass = args.SplitGridByClass;
                        ses.SplitGridBySubClass = args.SplitGridBySubClass;
                        if (args.GridTypeInfo.RepechargeSessionId != null && args.GridTypeInfo.RepechargeSessionId > 0)
                        {
                            // A repechage session id must be positive to count; zero or null
                            // clears both the repechage and the promote count.
                            ses.Repechage = _nhSession.Load<Session>(args.GridTypeInfo.RepechargeSessionId);
                            ses.NumberToQualify = args.GridTypeInfo.NumberToPromote;
                        }
                        else
                        {
                            ses.Repechage = null;
                            ses.NumberToQualify = null;
                        }
                        // Negative or missing FromPosition gives 0 skipped. The qualifier count
                        // uses the raw FromPosition, so From 2, To 10 gives skip 2 and 8
                        // qualifiers, while From -1, To 5 gives skip 0 and 6 qualifiers.
                        ses.NumberToSkip = Math.Max((short)0, args.GridTypeInfo.FromPosition.GetValueOrDefault());
                        // When AllQualify is true, the count is null whatever the positions are.
                        // With ToPosition 10 and FromPosition null, the nullable subtraction is
                        // null, and GetValueOrDefault turns that into 0.
                        ses.AutomaticQualifiers = !args.GridTypeInfo.AllQualify && args.GridTypeInfo.ToPosition != null
                            ? (short)( args.GridTypeInfo.ToPosition - args.GridTypeInfo.FromPosition ).GetValueOrDefault()
                            : (short?) null;
                    }
                    else
                    {
                        // Merge qualifying groups apply only to the branch above, so any other
                        // grid type clears them.
                        ses.MergeQualifyingGroups = new string[0];
                        
                        // Reloads the grid type only when it actually changes, so an unchanged
                        // type keeps its current object.
                        if( ses.GridType == null || 
                            ses.GridType.Id != args.GridTypeInfo.GridTypeId  )
                        {
                            ses.GridType = 
                                _nhSession.Get<GridTypeBase>( args.GridTypeInfo.GridTypeId );
                        }

                        // A tiebreak id of zero or less keeps the existing grid tiebreak rather
                        // than clearing it.
                        if( args.GridTypeInfo.GridTiebreakId > 0 )
                        {
                            ses.GridTiebreak = _nhSession.Load<GridTiebreakBase>( args.GridTypeInfo.GridTiebreakId );
                        }
                        if (args.GridTypeInfo.RepechargeSessionId != null && args.GridTypeInfo.RepechargeSessionId > 0)
                        {
                            ses.Repechage = _nhSession.Load<Session>(args.GridTypeInfo.RepechargeSessionId);
                            ses.NumberToQualify = args.GridTypeInfo.NumberToPromote;
                        }
                        else
                        {
                            ses.Repechage = null;
                            ses.NumberToQualify = null;
                        }
                        // qualifying sessions
                        if (args.GridTypeInfo.QualifyingSessionIds != null)
                        {
                            // Adds only ids not already present. A null id list leaves qualifying
                            // sessions unchanged, while an empty list removes them all through the
                            // removal step below.
                            var qsessToAdd =
                                args.GridTypeInfo.QualifyingSessionIds.Except(ses.QualifyingSessions.Select(x => x.Id))
                                    .ToList();
                            foreach( var qsessId in qsessToAdd )
                            {
                                ses.AddQualifyingSession( _nhSession.Get< Session >( qsessId ) );
                            }

                            // Built with ToList before removing, so the loop does not walk the
                            // collection it changes.
                            var qsessToRemove =
                                ses.QualifyingSessions.Where(s => !args.GridTypeInfo.QualifyingSessionIds.Contains(s.Id))
                                    .ToList();
                            foreach( var qsess in qsessToRemove )
                            {
                                ses.RemoveQualifyingSession( qsess );
                            }
                        }

                        // qualifying mergegs
                        if( ses.GridType != null &&
                            ses.GridType.AllowQualifyingMerges &&
                            args.GridTypeInfo.QualifyingMergeIds != null )
                        {
                            // Qualifying merges are kept only when the chosen grid type allows
                            // them and ids are supplied; otherwise the else branch clears them.
                            var qmergesToAdd =
                                args.GridTypeInfo.QualifyingMergeIds.Except(ses.QualifyingMerges.Select(x => x.Id)).ToList();
                            foreach( var qmergeId in qmergesToAdd )
                            {
                                ses.AddQualifyingMerge( _nhSession.Get< Merge >( qmergeId ) );
                            }
                            
                            var qsessToRemove =
                                ses.QualifyingMerges.Where(m => !args.GridTypeInfo.QualifyingMergeIds.Contains(m.Id))
                                    .ToList();
                            foreach( var qsess in qsessToRemove )
                            {
                                // Unlike qualifying sessions, merges are taken out directly from
                                // the collection rather than through a session method.
                                ses.QualifyingMerges.Remove( qsess );
                            }
                        }
                        else
                        {
                            ses.QualifyingMerges.Clear();
                        }

                        ses.ReverseTop = args.GridTypeInfo.ReverseTop;
                        ses.SplitGridByClass = args.SplitGridByClass;
                        ses.SplitGridBySubClass = args.SplitGridBySubClass;
                        ses.AllCompetitorsQualify = args.GridTypeInfo.AllQualify;
                        ses.SelectEveryNthDriver = args.GridTypeInfo.SelectEveryNthDriver;
                        ses.SelectOffset = args.GridTypeInfo.SelectOffset;
                        ses.GridOption = args.GridTypeInfo.GridOption;
                        ses.IncludeDnfInReverseGrids = args.GridTypeInfo.IncludeDnfInReverseGrids;
                        ses.IncludeDnsInReverseGrids = args.GridTypeInfo.IncludeDnsInReverseGrids;
                        ses.IncludeDsqInReverseGrids = args.GridTypeInfo.IncludeDsqInReverseGrids;

                        // All-qualify grids skip nobody and have no qualifier cap; otherwise the
                        // same From and To rule as the id-5 branch applies, but without the
                        // AllQualify check inside the expression.
                        if (args.GridTypeInfo.AllQualify)
                        {
                            ses.NumberToSkip = 0;
                            ses.AutomaticQualifiers = null;
                        }
                        else
                        {
                            ses.NumberToSkip = System.Math.Max((short)0, args.GridTypeInfo.FromPosition.GetValueOrDefault());
                            ses.AutomaticQualifiers = args.GridTypeInfo.ToPosition != null
                                ? (short)( args.GridTypeInfo.ToPosition - args.GridTypeInfo.FromPosition ).GetValueOrDefault()
                                : (short?) null;
                        }
                    }
                }

                // A duration string that does not parse leaves the stored duration unchanged,
                // without raising an error.
                if( SessionDuration.TryParse( args.Duration, out var duration ) )
                {
                    ses.Duration = duration;
                }

                // Renumbers every session of the event from 1 by start time, using the old number
                // to break ties. For example, a 09:00 session numbered 2 and a 10:00 session
                // numbered 1 become 1 and 2.
                var number = 1;
                foreach( var evsess in ses.Event.Sessions
                                          .OrderBy( x => x.ScheduledStartTime )
                                          .ThenBy( x => x.Number ) )
                {
                    evsess.Number = number++;
                }

                // Fills the grid when all-in-groups was just switched on or a group was added, and
                // the session expects everyone in groups. It adds each racing event competitor in
                // the session's groups, or every one if the event has a single group, who has no
                // active race competitor yet.
                if( ( hasGenerateGridBeenSet || groupAdded ) &&
                    ses.ExpectAllInGroups )
                {
                    // The Select is lazy, so AddCompetitor runs while AddRange enumerates it. Each
                    // new competitor's position is the active count at that moment.
                    removedCompetitors.AddRange( ses.Event.EventCompetitors
                                                    .Where( c => c.IsRacing )
                                                    .Where( c => ses.Event.Groups.Count() == 1 ||
                                                                ses.Groups.Any( g => g.Id == c.Group.Id ) )
                                                    .Where( ec => !ses.RaceCompetitors.Any(x => x.EventCompetitor == ec && !x.Removed))
                                                    .Select( ec => ses.AddCompetitor( ec,
                                                                                      (short)ses.ActiveRaceCompetitors.Count,
                                                                                      "",
                                                                                      Enumerable.Empty<string>(),
                                                                                      Enumerable.Empty<string>() ) )
                        );

                    // Local server time, not UTC.
                    ses.GridLastGenerated = DateTime.Now;
                }

                // True when any event group's race class is owner-driver; this becomes the
                // Provisional flag on the schedule message.
                provisionalScheduleEvent = ses.Event.Groups.Any( g => g.RaceClass.IsOwnerDriver.IsTrue() );
                
                // Every message below is sent only after this commit; if an earlier step throws,
                // none are sent.
                tx.Commit();
            }

            _messenger.Send( new ObriNoService.Contracts.Notification.SessionUpdated
                             {
                                 SessionId = args.SessionId,
                                 EventId = eventId
                             } );

            _messenger.Send( new RaceManagement.Core.Messages.SessionChanged
                             {
                                 SessionId = args.SessionId,
                             } );
            
            // Schedule listeners are told only when the name or start time differs from what was
            // stored before the edit.
            if( hasScheduleChanged || hasNameChanged )
            {
                _messenger.Send( new EventScheduleChanged
                                 {
                                     EventId = eventId,
                                     Provisional = provisionalScheduleEvent,
                                 } );                    
            }

            foreach (var removedCompetitor in removedCompetitors)
            {
                // A failing send for one competitor is swallowed, so the remaining competitors
                // still get their messages and the command still succeeds.
                try {
                    _messenger.Send(new CompetitorAdded
                        {
                            EventId = eventId,
                            SessionId = args.SessionId,
                            RaceCompetitorId = removedCompetitor.Id,
                            EventCompetitorId = removedCompetitor.EventCompetitor.Id,
                            CompetitorId = removedCompetitor.EventCompetitor.Competitor.Id,
                            TransponderNumber = removedCompetitor.EventCompetitor.TransponderNumber
                        });
                } catch (Exception) { }
            }

            return Success( new UpdateSessionArgs.Response() );
        }
        
        /// <summary>
        /// Disposes the NHibernate session owned by this instance before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    
    }
}
