/*
 * The base for grid tiebreak rules. Each rule is an entity compared and hashed by Id, an IComparer
 * used to order tied heat results, and a formatter for qualification text.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public abstract class GridTiebreakBase : IEntity, IComparer<CompetitorHeatResult>
    {
        /// <summary>
        /// Two tiebreaks with the same Id are equal whatever their subclass. GetHashCode also uses
        /// Id, which keeps hashing consistent with equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var tiebreakObj = obj as GridTiebreakBase;
            if (tiebreakObj != null)
            {
                return Id.Equals(tiebreakObj.Id);
            }
            return false;
        }
        public abstract string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision);
        public abstract int Compare(CompetitorHeatResult x, CompetitorHeatResult y);

        public virtual int Id { get; set; }
        public virtual TiebreakCategory Category { get; set; }
        public virtual string Name { get; set; }

        /// <summary>
        /// Wraps non-blank text as " [text]" with a leading space. Null, empty or whitespace input
        /// gives an empty string, so callers can append the result unconditionally.
        /// </summary>
        protected string FormatTiebreak(string tie)
        {
            return (!string.IsNullOrWhiteSpace(tie)) ? $@" [{tie}]" : "";
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
