/*
 * Keeps the sources of a combined result (qualifying sessions and other merges), the groups and
 * class filter that limit which competitors count, and the points schemes. RecalculateResult puts
 * these together: it orders the sessions, builds the competitor filter and class key, hands the
 * ranking to the merge type, then rebuilds Results with class positions and lets each points
 * scheme score them. The add and remove methods treat two sources as the same when they are the
 * same object or share a positive id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A result combined from several sessions (and other merges), for example heat points that
    /// decide the final grids. Persisted entity: members are virtual so NHibernate can build
    /// lazy-loading proxies.
    /// </summary>
    public class Merge : IEntity
    {
        private ICollection<CompetitorGroup> _groups = new HashSet<CompetitorGroup>();
        private ICollection<Session> _qualifyingSessions = new HashSet<Session>();
        private ICollection<Merge> _qualifyingMerges = new HashSet<Merge>();

        /// <summary>
        /// Collections start empty, not null, so a new merge can be recalculated at once and
        /// filters read as "no restriction".
        /// </summary>
        public Merge()
        {
            Events = new HashSet<Event>();
            Results = new List<MergeResult>();
            PointSchemes = new List<SessionPointScheme>();
            ClassFilter = new List<int>();
        }

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Comment { get; set; }
        public virtual string GridKey { get; set; }
        public virtual MergeTypeBase MergeType { get; set; }
        public virtual MergeStatus Status { get; set; }
        public virtual MergeOptions MergeOption { get; set; }
        public virtual MergeGrouping MergeOn { get; set; }
        public virtual MergeBreakdownOption BreakdownOption { get; set; }
        public virtual GridOption BestLaptimeOption { get; set; }
        public virtual GridOption DefaultBestLaptimeOption { get; set; }
        public virtual int SessionsToCount { get; set; }
        public virtual short? ChampRound { get; set; }
        public virtual string ChampSessionTypeCode { get; set; }
        public virtual bool SplitResultsByClass { get; set; }
        public virtual bool SplitResultsBySubClass { get; set; }
        public virtual bool SplitPointsByClass { get; set; }
        public virtual bool SplitGridPointsByClass { get; set; }
        public virtual bool HasQualifyingGroups { get; set; }
        public virtual int NumberOfGroups { get; set; }
        public virtual bool MultiEvent { get; set; }
        public virtual bool PublishAsLeaderboard { get; set; }
        public virtual bool PlaceNonStartersAtBack { get; set; }
        public virtual bool DisableWebResults { get; set; }
        public virtual bool ResultAmended { get; set; }
        public virtual DateTime? LastPrinted { get; set; }
        public virtual DateTime? ResultConfirmationTime { get; set; }
        public virtual MergeTiebreak MergeTiebreak { get; set; }
        public virtual MergeTiebreak MergeTiebreak2 { get; set; }
        public virtual MergeTiebreak MergeTiebreak3 { get; set; }

        /// <summary>
        /// Race class ids a multi-event merge is limited to; empty means every class.
        /// </summary>
        public virtual IList<int> ClassFilter { get; set; }

        public virtual ISet<Event> Events { get; set; }
        public virtual IList<MergeResult> Results { get; set; }
        /// <summary>
        /// Only NHibernate or subclasses replace the list; callers edit the existing one.
        /// </summary>
        public virtual IList<SessionPointScheme> PointSchemes { get; protected set; }

        /// <summary>
        /// Exposed only as a sequence, so changes go through AddGroup, RemoveGroup and ClearGroups.
        /// </summary>
        public virtual IEnumerable<CompetitorGroup> Groups => _groups;

        public virtual ICollection<Session> QualifyingSessions
        {
            get => _qualifyingSessions;
            protected set => _qualifyingSessions = value;
        }

        public virtual ICollection<Merge> QualifyingMerges
        {
            get => _qualifyingMerges;
            protected set => _qualifyingMerges = value;
        }

        /// <summary>
        /// Heat and championship schemes share one list and are split by their type here.
        /// </summary>
        public virtual IEnumerable<SessionPointScheme> HeatPoints => PointSchemes.Where(p => p.PointSchemeType == PointSchemeType.Heat);
        public virtual IEnumerable<SessionPointScheme> ChampPoints => PointSchemes.Where(p => p.PointSchemeType == PointSchemeType.Champ);

        /// <summary>
        /// With no source session this is thousandths; otherwise it is the smallest precision value
        /// among the sessions.
        /// </summary>
        public virtual TimeStamp.Precision MaxPrecision => QualifyingSessions.Any()
            ? QualifyingSessions.Min(s => s.MaxPrecision)
            : TimeStamp.Precision.Thousandths;

        /// <summary>
        /// When the latest source session started, so merges order after the sessions they use.
        /// </summary>
        public virtual DateTime? LastSessionStartTime =>
            QualifyingSessions.Select(s => s.RaceStartTime ?? s.ScheduledStartTime)
                .Concat(QualifyingMerges.Select(m => m.LastSessionStartTime))
                .Where(x => x.HasValue)
                .OrderByDescending(x => x)
                .FirstOrDefault();

        public virtual void AddQualifyingSession(Session session)
        {
            // Skipped when an entry is the same object or has the same positive id; unsaved
            // sessions with id 0 are compared only by reference. For example, a stored session
            // with id 5 blocks a second object with id 5.
            if (_qualifyingSessions.All(s => !ReferenceEquals(s, session) && (s.Id <= 0 || s.Id != session.Id)))
            {
                _qualifyingSessions.Add(session);
            }
        }

        public virtual void RemoveQualifyingSession(Session session)
        {
            // Removes at most one entry, the first matched by reference or by positive id.
            var toRemove = _qualifyingSessions.FirstOrDefault(s => ReferenceEquals(s, session) || s.Id > 0 && s.Id == session.Id);
            if (toRemove != null)
            {
                _qualifyingSessions.Remove(toRemove);
            }
        }

        public virtual void AddQualifyingMerge(Merge merge)
        {
            if (_qualifyingMerges.All(m => !ReferenceEquals(m, merge) && (m.Id <= 0 || m.Id != merge.Id)))
            {
                _qualifyingMerges.Add(merge);
            }
        }

        public virtual void RemoveQualifyingMerge(Merge merge)
        {
            var toRemove = _qualifyingMerges.FirstOrDefault(m => ReferenceEquals(m, merge) || m.Id > 0 && m.Id == merge.Id);
            if (toRemove != null)
            {
                _qualifyingMerges.Remove(toRemove);
            }
        }

        public virtual void AddGroup(CompetitorGroup group)
        {
            // Null is ignored, and an equal group already held is not added twice.
            if (group != null && !_groups.Contains(group))
            {
                _groups.Add(group);
            }
        }

        public virtual void RemoveGroup(CompetitorGroup group)
        {
            _groups.Remove(group);
        }

        public virtual void ClearGroups()
        {
            _groups.Clear();
        }

        public virtual bool IsOwnerDriver()
        {
            // Walks down through nested merges, so one owner-driver session anywhere below makes
            // the whole merge owner-driver.
            return QualifyingSessions.Any(s => s.IsOwnerDriver()) || QualifyingMerges.Any(m => m.IsOwnerDriver());
        }

        /// <summary>
        /// The heading of the overall column, which depends on what the merge type ranks by.
        /// </summary>
        public virtual string GetOverallHeader()
        {
            // A missing merge type is looked up as id 0.
            switch (MergeType?.Id ?? 0)
            {
                case MergeTypes.MergeType.BestLaptime:
                    return "Best Lap";
                case MergeTypes.MergeType.SecondBestLaptime:
                    return "2nd Best";
                case MergeTypes.MergeType.ThirdBestLaptime:
                    return "3rd Best";
                case MergeTypes.MergeType.Race:
                    return "Time";
                case MergeTypes.MergeType.FinishingPosition:
                    return "Pos";
                default:
                    return "Points";
            }
        }

        /// <summary>
        /// Works the results out again from the qualifying sessions and merges: the merge type
        /// ranks them, tie-breaks split equal results, then the heat and championship points
        /// schemes score them.
        /// </summary>
        public virtual void RecalculateResult()
        {
            // Sessions go in scheduled start order, falling back to race start and putting undated
            // ones last, then by number. Each gets a 1-based index and a label: its session type
            // code or else the index, so an untyped second session is labelled "2".
            var sourceSessions = QualifyingSessions
                .OrderBy(s => s.ScheduledStartTime ?? s.RaceStartTime ?? DateTime.MaxValue)
                .ThenBy(s => s.Number)
                .Select((s, ix) => new MergeSourceSession(s, ix + 1, s.SessionType?.Code ?? (ix + 1).ToString()))
                .ToList();

            // Steps whose tie-break or rule is null are dropped; the remaining ones keep their
            // order.
            var tiebreaks = new[] { MergeTiebreak, MergeTiebreak2, MergeTiebreak3 }
                .Where(t => t?.Tiebreak != null)
                .ToList();

            var groups = _groups.ToList();
            var classFilter = ClassFilter ?? new List<int>();
            // A competitor counts when no groups are set or its group matches by equality or
            // positive id, and when the class filter is empty or holds its class id, with a
            // missing class read as 0.
            Func<EventCompetitor, bool> groupFilter = ec =>
                (groups.Count == 0 || groups.Any(g => Equals(g, ec.Group) || g.Id > 0 && g.Id == ec.Group?.Id))
                && (classFilter.Count == 0 || classFilter.Contains(ec.RaceClass?.Id ?? 0));

            // With no class split every result gets the empty key and falls into one ranking. With
            // sub-class split, class "A" and sub class "X" give "A X", while a blank sub class
            // gives just "A".
            Func<string, string, string> classKeySelector = (classCode, subClass) =>
                SplitResultsByClass
                    ? SplitResultsBySubClass && !string.IsNullOrWhiteSpace(subClass) ? $"{classCode} {subClass}" : classCode
                    : string.Empty;

            // GridOption.None on the merge means the default option is used.
            var bestLaptimeOption = BestLaptimeOption == GridOption.None ? DefaultBestLaptimeOption : BestLaptimeOption;
            var lookup = MergeType.CalculateResult(sourceSessions, QualifyingMerges.ToList(), MergeOn, MergeOption, MultiEvent,
                tiebreaks, bestLaptimeOption, SessionsToCount, groupFilter, classKeySelector);

            // Results are rebuilt from scratch on every recalculation.
            Results.Clear();
            foreach (var classResults in lookup)
            {
                // Within each class key group, class positions run 1, 2, 3 in overall position
                // order; original points are zeroed so the schemes below start from nothing.
                var classPosition = 1;
                foreach (var result in classResults.OrderBy(r => r.Position))
                {
                    result.ClassPosition = classPosition++;
                    result.OriginalHeatPoints = 0;
                    result.OriginalChampPoints = 0;
                    Results.Add(result);
                }
            }

            // Schemes with no table are skipped. Championship schemes split by class through
            // SplitPointsByClass and heat schemes through SplitGridPointsByClass, grouping on the
            // competitor class code.
            foreach (var sps in PointSchemes.Where(p => p.PointScheme != null))
            {
                var splitByClass = sps.PointSchemeType == PointSchemeType.Champ ? SplitPointsByClass : SplitGridPointsByClass;
                if (splitByClass)
                {
                    foreach (var byClass in Results.GroupBy(r => r.CompetitorClassCode))
                    {
                        sps.PointScheme.AssignPoints(this, byClass.OrderBy(r => r.Position).ToList(), sps.PointSchemeType);
                    }
                }
                else
                {
                    sps.PointScheme.AssignPoints(this, Results.OrderBy(r => r.Position).ToList(), sps.PointSchemeType);
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
