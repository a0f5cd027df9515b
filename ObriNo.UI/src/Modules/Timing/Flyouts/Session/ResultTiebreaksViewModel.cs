using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// The three tiebreaks of a session's result, each one of the grid tiebreaks or none. Ids
    /// that are not among the tiebreaks show as none.
    /// </summary>
    public class ResultTiebreaksViewModel
    {
        private static readonly GridTiebreakInfo None = new GridTiebreakInfo { Name = "<none>" };

        public ResultTiebreaksViewModel(IEnumerable<GridTiebreakInfo> tiebreaks, int? tiebreak1Id, int? tiebreak2Id, int? tiebreak3Id)
        {
            Tiebreak1 = new[] { None }.Concat(tiebreaks).ToList();
            SelectedTiebreak1 = Tiebreak1.FirstOrDefault(t => t.TiebreakId == tiebreak1Id) ?? None;
            SelectedTiebreak2 = Tiebreak1.FirstOrDefault(t => t.TiebreakId == tiebreak2Id) ?? None;
            SelectedTiebreak3 = Tiebreak1.FirstOrDefault(t => t.TiebreakId == tiebreak3Id) ?? None;
        }

        public List<GridTiebreakInfo> Tiebreak1 { get; }
        public List<GridTiebreakInfo> Tiebreak2 => Tiebreak1;
        public List<GridTiebreakInfo> Tiebreak3 => Tiebreak1;

        public GridTiebreakInfo SelectedTiebreak1 { get; set; }
        public GridTiebreakInfo SelectedTiebreak2 { get; set; }
        public GridTiebreakInfo SelectedTiebreak3 { get; set; }

        /// <summary>
        /// The chosen ids in order, null where none is chosen.
        /// </summary>
        public int?[] Ids => new[] { SelectedTiebreak1, SelectedTiebreak2, SelectedTiebreak3 }
            .Select(t => t == null || t == None ? (int?)null : t.TiebreakId).ToArray();
    }
}
