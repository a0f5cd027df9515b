/*
 * Works out which sessions of an event need grid work after a given session or merge: grids to
 * promote drivers into, and groups of dependent sessions whose grids must be generated. It loads
 * the event with its sessions eagerly, picks promotion targets only when a session id is given,
 * and collects dependent groups from either the session or the merge. It then asks once which of
 * all those sessions have stops, and uses that set while mapping both lists to contract infos.
 */
namespace ObriNoService.Command
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Extensions;
    using ObriNo.Core.Extensions;
    using RaceManagement.Core;
    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Model;

    public class GetSessionsRequiringGridsImpl : CommandImplBase<GetSessionsRequiringGridsArgs,
        GetSessionsRequiringGridsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetSessionsRequiringGridsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetSessionsRequiringGridsArgs.Response Execute(GetSessionsRequiringGridsArgs args)
        {
            List<Session> sessionsGridsToPromote = new List<Session>();
            HashSet<int> sessionsWithStops = new HashSet<int>();
            List<SessionGroup> dependentGroups;

            var evt = _nhSession.QueryOver<Event>()
                .Fetch(e => e.Sessions).Eager
                .Where(e => e.Id == args.EventId)
                .SingleOrDefault();

            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // A positive SessionId takes precedence over MergeId; when neither is positive the
            // request is rejected.
            if (args.SessionId > 0)
            {
                Session ses = _nhSession.Get<Session>(args.SessionId);

                if (ses == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // A session of the event is a promotion target only if the given session has
                // finished, and the candidate is unstarted, has a grid type, qualifies a positive
                // number and has the given session as its Repechage.
                sessionsGridsToPromote = evt.Sessions
                    .Where(s =>
                    {
                        if (ses.Status == RaceStatus.Finished
                            && s.GridType != null
                            && s.Repechage == ses
                            && s.NumberToQualify > 0
                            && s.Status == RaceStatus.NotStarted)
                        {
                            // A grid that was never generated always needs promoting; otherwise it
                            // does only if it was generated before the given session was last
                            // issued. For example, GridLastGenerated 10:00 with LastIssued 10:05
                            // qualifies, but equal times do not.
                            if (s.GridLastGenerated == null)
                            {
                                return true;
                            }

                            return s.GridLastGenerated < ses.LastIssued;
                        }
                        else
                        {
                            return false;
                        }
                    })
                    .ToList();

                dependentGroups = evt.FindDependantSessions(ses).ToList();
            }
            else if (args.MergeId > 0)
            {
                Merge m = _nhSession.Get<Merge>(args.MergeId);

                if (m == null)
                {
                    throw new Exception($"Merge {args.MergeId} not found");
                }

                dependentGroups = evt.FindDependantSessions(m).ToList();
            }
            else
            {
                throw new Exception("No session or merge specified");
            }

            // One call covers both the promotion targets and every dependent session; for a merge
            // request the promotion list is empty, so only dependent sessions are checked.
            sessionsWithStops = _nhSession.GetSessionsWithStops(
                sessionsGridsToPromote.Select(x => x.Id)
                .Concat(dependentGroups.SelectMany(x => x.DependantSessions.Select(ds => ds.Id))));

            var kartClasses = _nhSession.GetKartClasses();

            return Success(new GetSessionsRequiringGridsArgs.Response{
                GridsToPromoteDriversTo = sessionsGridsToPromote
                    .Select(s => s.ToSessionInfo(Enumerable.Empty<SessionEvent>(), false, kartClasses, sessionsWithStops.Contains(s.Id)))
                    .ToArray(),

                GridsToGenerate = dependentGroups
                    .Select(g => g.ToSessionGroupInfo(kartClasses, sessionsWithStops))
                    .ToArray()
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
