using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A scoring table that turns finishing positions into heat or championship points. Persisted
    /// entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public abstract class PointsSchemeBase : IEntity
    {
        /// <summary>
        /// The highest finishing position a scheme can give points for.
        /// </summary>
        public const int MaxPointsPosition = 75;

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual bool Deleted { get; set; }
        public virtual bool MembersOnlyScore { get; set; }

        public abstract void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type);

        public abstract void AssignPoints(Merge merge, IList<MergeResult> result, PointSchemeType type);

        public abstract string GetPoints(short position);

        public abstract double? GetPointsValue(short position);

        public abstract string GetPointsForExclusion();

        public abstract string GetPointsForNonStarter();

        public abstract string GetPointsForNonFinisher();

        public abstract void SetPoints(short position, string points);

        public abstract void SetPointsForExclusion(string points);

        public abstract void SetPointsForNonStarter(string points);

        public abstract void SetPointsForNonFinisher(string points);
    }
}
