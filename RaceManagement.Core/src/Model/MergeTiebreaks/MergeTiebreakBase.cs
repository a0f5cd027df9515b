using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    /// <summary>
    /// A rule that splits merge results tied on their overall result. Each set it returns holds
    /// results still tied under this rule, best set first; the string carries the tie-break text.
    /// Persisted entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public abstract class MergeTiebreakBase : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual int Sequence { get; set; }

        public abstract IEnumerable<IReadOnlyCollection<Tuple<string, MergeResult>>> ApplyTiebreak(
            IReadOnlyCollection<Tuple<string, MergeResult>> tiedResults,
            MergeTiebreakApplication application);

        /// <summary>
        /// The overall positions of the session results, best first, for a countback.
        /// </summary>
        protected static int[] BuildPositionArray(IEnumerable<MergeSessionResult> sessionResults)
        {
            return sessionResults.Select(r => (int)r.Position).Where(p => p > 0).OrderBy(p => p).ToArray();
        }

        /// <summary>
        /// The class positions of the session results, best first, for a countback.
        /// </summary>
        protected static int[] BuildClassPositionArray(IEnumerable<MergeSessionResult> sessionResults)
        {
            return sessionResults.Select(r => (int)r.ClassPosition).Where(p => p > 0).OrderBy(p => p).ToArray();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
