/*
 * Provides the grouping shared by the grid commands.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command.SessionGrids
{
    /// <summary>
    /// Holds one class's competitors with the lowest grid position among them, which is used to
    /// order the groups.
    /// </summary>
    public readonly struct SessionClassGroup
    {
        public SessionClassGroup(int raceClassId, int minGridPos, List<SessionCompetitorInfo> competitors)
        {
            RaceClassId = raceClassId;
            MinGridPos = minGridPos;
            Competitors = competitors;
        }

        public int RaceClassId { get; }
        public int MinGridPos { get; }
        public List<SessionCompetitorInfo> Competitors { get; }
    }

    public abstract class SessionGridCommandImplBase<TArgs, TResponse> : CommandImplBase<TArgs,TResponse> 
        where TArgs : CommandArgsBase<TResponse> 
        where TResponse : ICommandResponse
    {
        /// <summary>
        /// With splitByClass, competitors are grouped by class id, and the groups are ordered by
        /// their lowest grid position with input order kept inside each group. For example, class 7
        /// at positions 0 and 4 comes before class 5 at 2 and 3. Without it, a single group uses
        /// class id 0 and minimum position 0. Empty input gives no groups when split and one empty
        /// group otherwise. The lists are new, but the competitor objects are the caller's, so
        /// renumbering changes them.
        /// </summary>
        protected List<SessionClassGroup> GroupCompetitors(bool splitByClass, SessionCompetitorInfo[] sessionCompetitors)
        {
            return splitByClass
                ? sessionCompetitors.GroupBy(c => c.RaceClassId)
                    .ToDictionary(g => g.Key, g => g.ToList())
                    .Select(x => new SessionClassGroup(x.Key, x.Value.Min(c => c.GridPosition), x.Value))
                    .OrderBy(x => x.MinGridPos)
                    .ToList()
                : new List<SessionClassGroup>
                {
                    new (0,0,sessionCompetitors.ToList())
                };
        }
    }
}
