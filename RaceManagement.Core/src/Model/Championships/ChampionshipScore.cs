/*
 * Entity for one score entry tied to an event and a session or merge. It keeps the calculated
 * score, an optional manual score that takes precedence, and the must-count, dropped and excluded
 * flags.
 */
using System.Diagnostics;

namespace RaceManagement.Core.Model.Championships
{
    /// <summary>
    /// Debugger view shows round, session type code and number, score and position, then the
    /// Dropped, MustCountScore and Excluded flags.
    /// </summary>
    [DebuggerDisplay("R{RoundNumber}{SessionTypeCode}{SessionTypeNumber} {TrueScore} P{Position} {Dropped}-{MustCountScore}-{Excluded}")]
    public class ChampionshipScore : IEntity
    {
        public virtual int Id { get; set; }
        public virtual short RoundNumber { get; set; }

        public virtual Event Event { get; set; }
        public virtual Session Session { get; set; }
        public virtual Merge Merge { get; set; }

        public virtual string SessionTypeCode { get; set; }
        public virtual short SessionTypeNumber { get; set; }
        public virtual double? TrueScore { get; set; }
        /// <summary>
        /// When membersScore is true, a non-member's calculated score is treated as absent (null).
        /// Otherwise TrueScore comes back unchanged.
        /// </summary>
        public virtual double? TrueScoreVal(bool membersScore) => membersScore && !IsMember ? (double?)null : TrueScore;
        /// <summary>
        /// A manual score wins over the calculated one, even for non-members in a members-only
        /// count. For example, ManualScore 12 with TrueScore 15 gives 12, while ManualScore null
        /// with IsMember false and membersScore true gives null.
        /// </summary>
        public virtual double? Score(bool membersScore) => ManualScore ?? TrueScoreVal(membersScore);
        public virtual double? ManualScore { get; set; }
        
        public virtual short Position { get; set; }
        public virtual bool Excluded { get; set; }
        public virtual string ExclusionCode { get; set; }
        /// <summary>
        /// The override wins whenever it is set, in either direction; null falls back to MustCount.
        /// </summary>
        public virtual bool MustCountScore => MustCountOverride ?? MustCount;
        public virtual bool MustCount { get; set; }
        public virtual bool? MustCountOverride { get; set; }
        public virtual bool Dropped { get; set; }
        public virtual bool IsMember { get; set; }
    }
}
