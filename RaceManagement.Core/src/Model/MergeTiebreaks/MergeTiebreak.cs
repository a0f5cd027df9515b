using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    /// <summary>
    /// One tie-break step of a merge: the rule, and which session results (dropped, counted or
    /// both) it looks at.
    /// </summary>
    public class MergeTiebreak
    {
        public MergeTiebreakBase Tiebreak { get; set; }

        public MergeTiebreakApplication ApplyTo { get; set; }
    }
}
