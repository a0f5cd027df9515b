/*
 * Reverses the grid order within each group and renumbers positions from zero across the groups.
 * Qualification data is left as it was, and nothing is persisted.
 */
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command.SessionGrids
{
    public class ReverseSessionGrid : CommandBase<ReverseSessionGridArgs, ReverseSessionGridArgs.Response, ReverseSessionGridImpl>
    {
        public override string Name => ReverseSessionGridArgs.Command;
    }

    public class ReverseSessionGridImpl : SessionGridCommandImplBase<ReverseSessionGridArgs, ReverseSessionGridArgs.Response>
    {
        public override ReverseSessionGridArgs.Response Execute(ReverseSessionGridArgs args)
        {
            var rtnCompetitors = new List<SessionCompetitorInfo>();

            foreach (var group in GroupCompetitors(args.SplitGridByClass, args.SessionCompetitors))
            {
                // OrderByDescending is stable, so competitors sharing a position keep their input
                // order. For example, A=0, B=1, C=2 becomes C, B, A.
                rtnCompetitors.AddRange(group.Competitors.OrderByDescending(c => c.GridPosition));
            }

            for (var i = 0; i < rtnCompetitors.Count; i++)
            {
                // After renumbering, C=0, B=1, A=2. With several groups, each group's numbers
                // continue from the previous group's last number.
                rtnCompetitors[i].GridPosition = i;
            }

            return Success(new ReverseSessionGridArgs.Response { SessionCompetitors = rtnCompetitors.ToArray() });
        }
    }
}
