/*
 * Produces a random grid without persisting anything. Competitors are grouped, either by class or
 * as one group, and each group is shuffled. The groups are appended in group order, then positions
 * are renumbered from zero and qualification data is cleared. The result is only returned to the
 * caller.
 */
using System;
using System.Collections.Generic;
using RaceManagement.Core.Model;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command.SessionGrids
{
    public class RandomizeSessionGrid : CommandBase<RandomizeSessionGridArgs, RandomizeSessionGridArgs.Response, RandomizeSessionGridImpl>
    {
        public override string Name => RandomizeSessionGridArgs.Command;
    }
    
    public class RandomizeSessionGridImpl : SessionGridCommandImplBase<RandomizeSessionGridArgs, RandomizeSessionGridArgs.Response>
    {
        public override RandomizeSessionGridArgs.Response Execute(RandomizeSessionGridArgs args)
        {
            var rtnCompetitors = new List<SessionCompetitorInfo>();

            foreach (var group in GroupCompetitors(args.SplitGridByClass, args.SessionCompetitors))
            {
                // The shuffle's result is not used, so this relies on it reordering the group's
                // list in place.
                group.Competitors.Shuffle();
                rtnCompetitors.AddRange(group.Competitors);
            }

            for (var i = 0; i < rtnCompetitors.Count; i++)
            {
                // Numbering runs across all groups in sequence and starts at zero. For two groups
                // of sizes 3 and 2, positions 0–2 go to the first group and 3–4 to the second.
                rtnCompetitors[i].GridPosition = i;
                rtnCompetitors[i].Qualification = "";
                rtnCompetitors[i].QualificationBreakdown = Array.Empty<string>();
            }

            return Success(new RandomizeSessionGridArgs.Response { SessionCompetitors = rtnCompetitors.ToArray() });
        }
    }
}
