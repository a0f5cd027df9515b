using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model.Grids
{
    /// <summary>
    /// How a session's grid is worked out from the sessions (and merges) that qualify for it.
    /// Persisted entity: members are virtual so NHibernate can build lazy-loading proxies; the
    /// subclass is told apart by the discriminator column.
    /// </summary>
    public abstract class GridTypeBase : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }

        /// <summary>
        /// What kind of tiebreak the grid needs; not stored.
        /// </summary>
        public abstract TiebreakCategory TiebreakCategory { get; }

        /// <summary>
        /// Whether merges can qualify for this grid as well as sessions; not stored.
        /// </summary>
        public virtual bool AllowQualifyingMerges => false;

        /// <summary>
        /// The races whose grids are built: the session itself, taking every Nth qualifier from
        /// the offset it stores (every one when it stores none).
        /// </summary>
        public virtual List<NewRaceInfo> BuildRaces(Session session)
        {
            return new List<NewRaceInfo>
            {
                new NewRaceInfo(session, session.MaxInRace, session.NumberToQualify ?? 0)
                {
                    SelectEveryNthDriver = session.SelectEveryNthDriver ?? 1,
                    SelectOffset = session.SelectOffset ?? 0
                }
            };
        }

        public abstract SessionBuilder CreateSessionBuilder(Session session, GridTiebreakBase tiebreak, GridOption option);

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The grid follows the qualifying sessions' lap times.
    /// </summary>
    public class TimedQualifyingGridType : GridTypeBase
    {
        public override TiebreakCategory TiebreakCategory => TiebreakCategory.Laptime;

        public override SessionBuilder CreateSessionBuilder(Session session, GridTiebreakBase tiebreak, GridOption option)
        {
            return new TimedQualifyingSessionBuilder(
                session.QualifyingSessions.ToList(),
                session.QualifyingMerges.ToList(),
                session.NumberToSkip,
                session.SplitGridByClass,
                session.SplitGridBySubClass,
                tiebreak,
                option,
                session.ReverseTop,
                r => r.BestLap,
                r => r.BestLaptime,
                Event.GetMaxPrecision(session.QualifyingSessions),
                session.IncludeDnfInReverseGrids,
                session.IncludeDnsInReverseGrids,
                session.IncludeDsqInReverseGrids);
        }
    }

    /// <summary>
    /// The grid follows the heat points scored in the qualifying sessions.
    /// </summary>
    public class QualifyingHeatsGridType : GridTypeBase
    {
        public override TiebreakCategory TiebreakCategory => TiebreakCategory.Points;

        public override SessionBuilder CreateSessionBuilder(Session session, GridTiebreakBase tiebreak, GridOption option)
        {
            // Schemes whose points rise with position rank the lowest total first. A merge scores
            // its result on its own heat points scheme.
            var scheme = session.QualifyingSessions.SelectMany(s => s.HeatPoints).Concat(session.QualifyingMerges.SelectMany(m => m.HeatPoints))
                .Select(p => p.PointScheme).FirstOrDefault(p => p != null);
            var comparer = scheme == null || scheme.IsAscending()
                ? new PointsLowToHighComparer(tiebreak, null)
                : new PointsHighToLowComparer(tiebreak, null);

            return new QualifyingHeatsSessionBuilder(
                session.QualifyingSessions.ToList(),
                session.QualifyingMerges.ToList(),
                option,
                session.SplitGridByClass,
                session.ReverseTop,
                session.SplitGridBySubClass,
                session.IncludeDnfInReverseGrids,
                session.IncludeDnsInReverseGrids,
                session.IncludeDsqInReverseGrids)
            {
                Comparer = comparer
            };
        }
    }

    /// <summary>
    /// The grid follows a merge's result, for example an endurance race gridded on heat points.
    /// </summary>
    public class MergeResultGridType : QualifyingHeatsGridType
    {
        public override bool AllowQualifyingMerges => true;
    }
}
