/*
 * Builds grid qualifications from timed qualifying sessions. The constructor fixes how lap times
 * and result times are read and hands the lap selector to a WhenSetLaptimeTiebreak.
 * CreateQualifications ranks results per group with a comparer chosen by the grid option, writes
 * tiebreak text, and numbers each group's positions from 0. It also records each lap as a
 * percentage of the group's first lap and warns when session leaders differ by over 1%.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    public class TimedQualifyingSessionBuilder : SessionBuilder
    {
        private readonly short _numberToSkip;
        private readonly GridTiebreakBase _tiebreak;
        private readonly GridOption _option;
        private readonly Func<CompetitorHeatResult, LapInfo> _lapTimeSelector;
        private readonly Func<CompetitorHeatResult.Result, TimeStamp> _resultTimeSelector;
        private readonly TimeStamp.Precision _maxPrecision;
        
        public TimedQualifyingSessionBuilder(IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges, short numberToSkip, bool splitByClass, bool splitGridBySubClass, 
            GridTiebreakBase tiebreak, GridOption option, int reverseTop, Func<CompetitorHeatResult, LapInfo> lapTimeSelector, 
            Func<CompetitorHeatResult.Result, TimeStamp> resultTimeSelector, TimeStamp.Precision maxPrecision, bool reverseDnf, bool reverseDns, bool reverseDsq)
            : base(qualifyingSessions, qualifyingMerges, splitByClass, reverseTop, splitGridBySubClass, reverseDnf, reverseDns, reverseDsq)
        {
            _numberToSkip = numberToSkip;
            _tiebreak = tiebreak;
            _option = option;
            _lapTimeSelector = lapTimeSelector;
            _resultTimeSelector = resultTimeSelector;
            _maxPrecision = maxPrecision;

            // Gives the tiebreak the same lap selection the builder uses, so ties are judged on
            // the same lap.
            if (tiebreak is WhenSetLaptimeTiebreak t)
            {
                t.LapTimeSelector = _lapTimeSelector;
            }
        }

        protected override (List<Qualification> qualifications, string qualificationText, double percentage) 
            CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges)
        {
            // This precision formats the tiebreak text, while the _maxPrecision field formats
            // result times and goes to the comparer.
            var maxPrecision = Event.GetMaxPrecision(qualifyingSessions);

            var qualifications = new List<Qualification>();
            // Only OverallBestTime and BestLapFirstSessionOnly rank by best lap time; every other
            // option ranks by position in session.
            var comparer = _option != GridOption.OverallBestTime && _option != GridOption.BestLapFirstSessionOnly
                ? (ICompetitorHeatResultComparer)new PositionInSessionComparer(_option, _lapTimeSelector)
                : new BestLaptimeComparer(_tiebreak, null, _lapTimeSelector, _resultTimeSelector, _maxPrecision);
            
            // Item1 holds the ranked results per group and Item2 the qualification text; a zero
            // result time shows as "No time".
            var addition = evt.CalculateHeatResults(qualifyingSessions, qualifyingMerges, PointSchemeType.Heat, SplitByClass, SplitBySubClass, comparer, _numberToSkip, 
                cr => _resultTimeSelector(cr) != TimeStamp.Zero ? _resultTimeSelector(cr).ToString(_maxPrecision) : "No time");

            var qualificationText = addition.Item2;
            var gap = addition.Item1;

            var groups = gap.Select(x => x.Value);

            foreach (var rg in groups)
            {
                var orderedOnFinish = rg.Where(x => !x.ExcludedFromMeeting).ToList();
                foreach (var r in orderedOnFinish)
                {
                    var r1 = r;
                    // A draw means another non-excluded competitor in the same group has an equal
                    // selected lap time; excluded competitors get no tiebreak text here.
                    var hasDraw = orderedOnFinish.Any(cr => _lapTimeSelector(r1).Laptime == _lapTimeSelector(cr).Laptime && cr != r1);
                    r.TiebreakText = comparer.Tiebreak.FormatQualificationText(hasDraw, r, maxPrecision);
                }
            }

            foreach (var group in gap)
            {
                // Positions restart at 0 for each group. The reference time is the group's first
                // result, so with 60.0s first, a 61.2s lap gets 102%.
                short position = 0;
                var results = group.Value.ToList();
                var fastest = results.Select(x => _lapTimeSelector(x).Laptime.DoubleValue).FirstOrDefault();
                qualifications.AddRange(results.Select(result =>
                {
                    var lapInfo = _lapTimeSelector(result);
                    var qualification = result.ToQualification(position++, result.TiebreakText, result.QualifyingBreakdown);
                    qualification.SessionIndex = lapInfo.SessionIndex;
                    qualification.Percentage = lapInfo.Laptime.DoubleValue / fastest * 100;
                    return qualification;
                }));
            }

            // Takes the top-positioned qualification of each session index and keeps the largest
            // of their percentages, or 0 when there are none.
            var best = qualifications
                .GroupBy(q => q.SessionIndex)
                .Select(g => g.OrderBy(x => x.Position).Select(x => new { Key = g.Key, x.Percentage }).First())
                .OrderByDescending(x => x.Percentage)
                .Select(x => x.Percentage).FirstOrDefault();
            
            // E.g. when the top entry from one session index is at 101.5% of its group's first
            // lap, the text becomes a warning; the value is returned either way.
            if (best > 101)
            {
                qualificationText = $"WARNING: {best:0.00}% difference in session best laptimes";
            }
            
            return (qualifications, qualificationText, best);
        }

        public override void ApplyQualifications(IEnumerable<Qualification> qualifications, List<NewRaceInfo> newRaces)
        {
            // Every new race's skip count is zeroed before the base applies qualifications,
            // because this builder's own skip count is passed to CalculateHeatResults instead.
            newRaces.ForEach(r => r.NumberToSkip = 0);
            base.ApplyQualifications(qualifications, newRaces);
        }

        public override Session CreateSession(List<Qualification> qualification)
        {
            throw new NotImplementedException();
        }
    }
}
