/*
 * Builds qualifications from heat results. The base SessionBuilder receives the qualifying
 * sessions, merges and split and reverse flags, and this subclass supplies the step that scores
 * those heats and numbers each heat's results.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model {
    public class QualifyingHeatsSessionBuilder : SessionBuilder {
        private readonly GridOption _option;

        public QualifyingHeatsSessionBuilder(IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges, GridOption option, bool splitByClass, int reverseTop, bool splitBySubClass, bool reverseDnf, bool reverseDns, bool reverseDsq)
            : base(qualifyingSessions, qualifyingMerges, splitByClass, reverseTop, splitBySubClass, reverseDnf, reverseDns, reverseDsq) {
            _option = option;
        }

        /// <summary>
        /// Must be set before CreateQualifications runs, because both it and its FormatValue method
        /// are passed to the heat calculation, and a null comparer throws.
        /// </summary>
        public ICompetitorHeatResultComparer Comparer { get; set; }

        protected override (List<Qualification> qualifications, string qualificationText, double percentage) CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges) {
            var qualifications = new List<Qualification>();
            var result = evt.CalculateHeatResults(
                qualifyingSessions,
                qualifyingMerges,
                PointSchemeType.Heat,
                SplitByClass,
                SplitBySubClass,
                Comparer,
                0,
                Comparer.FormatValue
            );

            foreach (var heat in result.Item1) {
                // Position restarts at 0 for each heat and advances only for kept entries: with A,
                // B (excluded) and C, A gets 0 and C gets 1.
                short position = 0;
                var heatResult = heat.Value.Where(x => !x.ExcludedFromMeeting).ToList();
                qualifications.AddRange(heatResult.Select(result2 => result2.ToQualification(position++, result2.TiebreakText, result2.QualifyingBreakdown)).ToList());
            }
            // The text and percentage from the heat calculation are returned unchanged.
            return (qualifications, result.Item2, result.Item3);
        }
    }
}
