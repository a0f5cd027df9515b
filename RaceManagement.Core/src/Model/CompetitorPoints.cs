/*
 * Holds a competitor's row in a points table: per-round points and positions in two lists that
 * start empty, with the total derived from the points.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    public class CompetitorPoints
    {
        public CompetitorPoints()
        {
            Points = new List<short?>();
            Positions = new List<short?>();
        }

        public int Position { get; set; }

        public string CompetitorNumber { get; set; }

        public string CompetitorName { get; set; }

        public CompetitorGroup CompetitorGroup { get; set; }

        public string CompetitorSubClass { get; set; }

        public string TiebreakText { get; set; }

        public List<short?> Points { get; private set; }

        public List<short?> Positions { get; private set; }

        public TimeStamp BestLaptime { get; set; }

        /// <summary>
        /// Null entries count as 0, so [10, null, 6] totals 16.
        /// </summary>
        public int Total => Points.Sum(x => x ?? 0);
    }
}
