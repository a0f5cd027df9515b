/*
 * Answers a competitor-groups request for one event. The event and its groups are read in a single
 * eager query inside a read-only transaction, and the kart class ids are read alongside. Each
 * group then becomes a CompetitorGroupInfo flagged by whether its race class is a kart class. An
 * unknown event id fails with ArgumentException.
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
    public class GetCompetitorGroups : CommandBase<GetCompetitorGroupsArgs, GetCompetitorGroupsArgs.Response, GetCompetitorGroupsImpl>
    {
        public override string Name => GetCompetitorGroupsArgs.Command;
    }

    public class GetCompetitorGroupsImpl : CommandImplBase<GetCompetitorGroupsArgs, GetCompetitorGroupsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetCompetitorGroupsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetCompetitorGroupsArgs.Response Execute(GetCompetitorGroupsArgs args)
        {
            Event evt;
            List<int> kartClasses = new List<int>();
            using (var tx = _nhSession.BeginTransaction())
            {
                // Groups are fetched eagerly because they are read again only after the
                // transaction has ended, when the response is built.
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

            // Group order follows the event's Groups collection, and an event with no groups
            // yields an empty array.
            return Success(new GetCompetitorGroupsArgs.Response()
            {
                CompetitorGroups = evt.Groups.Select(g => g.ToCompetitorGroupInfo(evt, kartClasses.Contains(g.RaceClass.Id))).ToArray()
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
