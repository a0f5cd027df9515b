/*
 * Describes how a session template builds its grid: grid type, tiebreak, group names to draw from
 * or merge, reversal options, SelectNth values, class splitting and a GridOption.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Template
{
    public class SessionTemplateGrid
    {
        public int? GridTypeId { get; set; }

        public int? TiebreakId { get; set; }

        public string[] GroupNames { get; set; }

        public bool Reverse { get; set; }

        public int? ReverseTop { get; set; }

        public int? SelectNthDriver { get; set; }

        public int? SelectNthOffset { get; set; }

        public bool SplitGridByClass { get; set; }

        public GridOption GridOption { get; set; }

        public string[] MergeGroups { get; set; }

        /// <summary>
        /// These flags are nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? ReverseDnf { get; set; }
        public bool? ReverseDns { get; set; }
        public bool? ReverseDsq { get; set; }
    }
}
