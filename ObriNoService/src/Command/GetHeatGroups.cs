/*
 * Answers a heat-groups request for one event. The event is loaded with its groups eagerly in a
 * read-only transaction, along with the kart class ids, and an unknown id throws
 * ArgumentException. The event's GetHeatGroups result is then mapped to HeatGroupInfo entries,
 * with each group converted as in the competitor-groups command.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using Castle.Core.Logging;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command
{
    public class GetHeatGroups : CommandBase<GetHeatGroupsArgs, GetHeatGroupsArgs.Response, GetHeatGroupsImpl>
    {
        public override string Name => GetHeatGroupsArgs.Command;
    }

    public class GetHeatGroupsImpl : CommandImplBase<GetHeatGroupsArgs, GetHeatGroupsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetHeatGroupsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetHeatGroupsArgs.Response Execute(GetHeatGroupsArgs args)
        {
            Event evt;
            List<int> kartClasses = new List<int>();
            using (var tx = _nhSession.BeginTransaction())
            {
                // The eager fetch lets the groups be read after the transaction closes, when the
                // response is built.
                evt = _nhSession.QueryOver<Event>()
                    .Where(e => e.Id == args.EventId)
                    .Fetch(e => e.Groups).Eager.SingleOrDefault();
                if (evt == null)
                {
                    throw new ArgumentException($"Event {args.EventId} not found");
                }

                kartClasses = _nhSession.GetKartClasses();

                tx.Commit();
            }

            return Success(new GetHeatGroupsArgs.Response()
            {
                Groupings = evt.GetHeatGroups().Select(g => new HeatGroupInfo()
                {
                    Name = g.Item1,
                    Groups = g.Item2.Select(x => x.ToCompetitorGroupInfo(evt, kartClasses.Contains(x.RaceClass.Id))).ToArray()
                }).ToArray()
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
