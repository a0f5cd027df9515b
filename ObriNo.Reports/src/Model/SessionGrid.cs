using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace ObriNo.Reports.Model
{
    public class SessionGrid
    {
        public bool SplitGridByClass { get; set; }

        public IEnumerable<SessionGridCompetitor> Competitors { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// For a heat, this is the heat number to display. For non-heat sessions, this is the "race number" of the session, i.e., which zero-indexed position this session appeared in in this particular sequence of sessions.
        /// </summary>
        public int Number { get; set; }

        public int GridVersion { get; set; }

        /// <summary>
        /// Each competitor is grouped by its Group unless that is blank or just repeats the class
        /// name, in which case the class code is used instead. For example, Group "Juniors" with
        /// class name "Juniors" and code "J" yields "J". Duplicates are removed, and the order
        /// follows the first appearance in Competitors.
        /// </summary>
        public IEnumerable<string> Groups => Competitors.Select(c => string.IsNullOrWhiteSpace(c.Group) || c.Group == c.RaceClassName ? c.RaceClassCode : c.Group).Distinct();

        public string GridType { get; set; }

        public string TrackName { get; set; }

        public string Tiebreak { get; set; }

        public EventCompetitorType EventCompetitorType { get; set; }
    }

    /// <summary>
    /// Three position fields use different bases: GridPosition counts from 0, while OverallPosition
    /// and ClassGridPosition count from 1. The first car on the grid therefore has GridPosition 0
    /// and OverallPosition 1.
    /// </summary>
    public class SessionGridCompetitor
    {
        public string RaceClassCode { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// 0-indexed position on the grid
        /// </summary>
        public int GridPosition { get; set; }

        /// <summary>
        /// 1-indexed overall position on the grid
        /// </summary>
        public int OverallPosition { get; set; }

        /// <summary>
        /// 1-indexed position within the class grid
        /// </summary>
        public int ClassGridPosition { get; set; }

        public string RaceClassName { get; set; }

        /// <summary>
        /// The competitor's number. Not an integer because of the possibility of double numbers.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// The competitor's name
        /// </summary>
        public string Name { get; set; }

        public bool IsNovice { get; set; }

        public string SubClass { get; set; }

        public string Qualification { get; set; }

        public bool IsRacing { get; set; }

        public bool IsOwnerDriver { get; set; }

        public string TeamDriverName { get; set; }

        public IEnumerable<string> GridBreakdown { get; set; }
    }
}
