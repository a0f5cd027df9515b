/*
 * Scores results from a table of points expressions, one per position, plus separate exclusion,
 * non-starter and non-finisher expressions, all persisted as JSON through PointsMap. Both
 * AssignPoints overloads start at the lowest configured position and walk the results in list
 * order. Each entry gets zero, a special-case expression or the next row's expression, and the
 * value, rounded to two places, is added to its championship or heat total. NCalc evaluates the
 * expressions with the bracketed parameters grid, pp, cls, members, maxheatgrid and lastfin, and
 * any evaluation failure is logged and scores zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using NCalc;
using log4net;
using ObriNo.Core.Extensions;

namespace RaceManagement.Core.Model.PointSchemes
{
    [Description("Standard")]
    public class StandardPointsScheme : PointsSchemeBase
    {
        /// <summary>
        /// Maps position to expression. SetPoints stores blank input as null, and the JSON setter
        /// adds one entry per Pts element, null ones included.
        /// </summary>
        private readonly IDictionary<short, string> _pointsMap = new Dictionary<short, string>();

        /// <summary>
        /// Exclusion, non-starter and non-finisher expressions; the race AssignPoints ignores any
        /// that are blank.
        /// </summary>
        private string _exPoints;
        private string _dnsPoints;
        private string _dnfPoints;

        #region Properties

        public virtual string PointsMap { 
            get
            {
                // Pts runs from position 1 to the highest position holding a non-null expression,
                // with null for gaps: {1:"10", 3:"6", 5:null} builds Pts as ["10", null, "6"]. The
                // table needs at least one non-null row, since Max over an empty sequence throws.
                return JsonConvert.SerializeObject(new PointsDto
                                                   {
                                                       Pts = Enumerable.Range(1, _pointsMap.Where(x => x.Value != null).Max(p => p.Key)).Select(delegate(int i)
                                                                           {
                                                                               string pts;
                                                                               if (!_pointsMap.TryGetValue((short)i, out pts))
                                                                               {
                                                                                   return null;
                                                                               }
                                                                               return pts;
                                                                           }).ToArray(),
                                                       Ex = _exPoints, 
                                                       Dns = _dnsPoints, 
                                                       Dnf = _dnfPoints
                                                   }, Formatting.None, new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            }
            set
            {
                _pointsMap.Clear();
                // The table is always cleared, but only a value beginning with '{' is parsed; any
                // other string leaves the table empty and the three special expressions as they
                // were.
                if (value.StartsWith("{"))
                {
                    var points = JsonConvert.DeserializeObject<PointsDto>(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    // Pts[i] becomes position i + 1, so the array's first element is position 1.
                    for (short i = 0; i < points.Pts.Length; i++)
                    {
                        _pointsMap.Add((short)(i + 1), points.Pts[i]);
                    }
                    _exPoints = points.Ex;
                    _dnsPoints = points.Dns;
                    _dnfPoints = points.Dnf;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds one race's points to each entry's TrueChampPoints or TrueHeatPoints. Results
        /// positioned before the first non-blank row are left out, and the rest are walked starting
        /// from that row.
        /// </summary>
        public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
        {
            // only apply this points to the positions greater than the minimum points position
            // this is done so that protest outcomes can move up the order and take points away from the finishers
            var minPosition = _pointsMap.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Min(x => x.Key);

            // ensure the finishing positions are not sparse when assigning points
            var nonSparseResult = result.Where(x => x != null && x.Position >= minPosition).ToList();

            // pointsPosition advances only for entries scored by position, so zero-scored,
            // excluded, non-starting and non-finishing entries use up no row. With
            // MembersOnlyScore and rows 1 to 3 set, finishers 1, 2 and 3, where 2 is not a member,
            // get row 1, zero and row 2.
            short pointsPosition = minPosition;
            // prevPoints feeds [pp] and holds the previous entry's points, whichever branch
            // produced them; finisherPoints feeds [lastfin] and is null until the first entry
            // scored by position.
            double? prevPoints = null;
            double? finisherPoints = null;
            // Entries are scored in list order; nothing here re-sorts them by Position.
            foreach (var cr in nonSparseResult)
            {
                double points;
                // Checks run in this order and the first match wins; a null competitor counts as a
                // non-member here but passes both eligibility checks.
                if (MembersOnlyScore && (cr.RaceCompetitor == null || !cr.RaceCompetitor.IsMember))
                {
                    points = 0;
                }
                else if (type == PointSchemeType.Champ && cr.RaceCompetitor != null && cr.RaceCompetitor.IneligibleForChampPoints)
                {
                    points = 0;
                }
                else if (type == PointSchemeType.Heat && cr.RaceCompetitor != null && cr.RaceCompetitor.IneligibleForHeatPoints)
                {
                    points = 0;
                }
                else if (cr.IsExcluded && !string.IsNullOrWhiteSpace(_exPoints))
                {
                    // An excluded entry uses the exclusion expression only when one is set;
                    // otherwise it falls through to the non-starter, non-finisher and position
                    // checks.
                    points = EvaluateExpression(_exPoints, result, cr.RaceCompetitor, prevPoints, finisherPoints);
                }
                else if (!cr.Starter && !string.IsNullOrWhiteSpace(_dnsPoints))
                {
                    // The special expressions receive the full result list while position scoring
                    // receives the filtered one, so [grid] can count a different number of entries
                    // between them.
                    points = EvaluateExpression(_dnsPoints, result, cr.RaceCompetitor, prevPoints, finisherPoints);
                }
                else if (!cr.Finisher && !string.IsNullOrWhiteSpace(_dnfPoints))
                {
                    points = EvaluateExpression(_dnfPoints, result, cr.RaceCompetitor, prevPoints, finisherPoints);
                }
                else
                {
                    points = EvaluatePointsExpression(GetPoints(pointsPosition++) ?? "0", nonSparseResult, cr.RaceCompetitor, prevPoints, finisherPoints);
                    finisherPoints = points;
                }

                // Points are added to the existing total rather than replacing it; for any other
                // type, they are computed and passed on through [pp] but stored nowhere.
                switch (type)
                {
                    case PointSchemeType.Champ:
                        cr.TrueChampPoints = Math.Round((cr.TrueChampPoints + points), 2);
                        break;
                    case PointSchemeType.Heat:
                        cr.TrueHeatPoints = Math.Round((cr.TrueHeatPoints + points), 2);
                        break;
                }
                prevPoints = points;
            }
        }

        /// <summary>
        /// Scores merged results. Unlike the race overload, eligibility comes from the event
        /// competitor, and a missing event competitor scores zero for championship and heat.
        /// Meeting exclusion takes the place of the non-starter and non-finisher cases.
        /// </summary>
        public override void AssignPoints(Merge merge, IList<MergeResult> result, PointSchemeType type)
        {
            // With rows {1: blank, 2: "10", 3: "8"}, minPosition is 2, so the position-1 entry is
            // left out and the walk begins at row 2; Min throws if no row holds a non-blank
            // expression.
            var minPosition = _pointsMap.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Min(x => x.Key);

            // ensure the finishing positions are not sparse when assigning points
            var nonSparseResult = result.Where(x => x != null && x.Position >= minPosition).ToList();

            short pointsPosition = minPosition;
            double? prevPoints = null;
            double? finisherPoints = null;
            foreach (var cr in nonSparseResult)
            {
                double points;
                if (MembersOnlyScore && !cr.IsMember)
                {
                    points = 0;
                }
                else if (type == PointSchemeType.Champ && (cr.EventCompetitor == null || cr.EventCompetitor.IneligibleForChampPoints.IsTrue()))
                {
                    points = 0;
                }
                else if (type == PointSchemeType.Heat && (cr.EventCompetitor == null || cr.EventCompetitor.IneligibleForHeatPoints.IsTrue()))
                {
                    points = 0;
                }
                else if (cr.EventCompetitor != null && cr.EventCompetitor.ExcludedFromMeeting.IsTrue())
                {
                    // The exclusion expression is evaluated directly as points here, with null
                    // scoring "0", whereas the race overload evaluates a non-numeric one as a
                    // position unless it contains [lastfin].
                    points = EvaluatePointsExpression(GetPointsForExclusion() ?? "0", merge, nonSparseResult, cr, prevPoints, finisherPoints);
                } 
                else
                {
                    points = EvaluatePointsExpression(GetPoints(pointsPosition++) ?? "0", merge, nonSparseResult, cr, prevPoints, finisherPoints);
                    finisherPoints = points;
                }

                switch (type)
                {
                    case PointSchemeType.Champ:
                        cr.OriginalChampPoints = Math.Round((cr.ChampPoints + points), 2);
                        break;
                    case PointSchemeType.Heat:
                        cr.OriginalHeatPoints = Math.Round((cr.HeatPoints + points), 2);
                        break;
                }
                prevPoints = points;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses how a special expression is read. One containing [lastfin] gives points
        /// directly, and a plain number is returned as points. Any other expression is evaluated to
        /// a position whose row supplies the points.
        /// </summary>
        protected double EvaluateExpression(string formula, IList<ConfirmedResult> result, RaceCompetitor raceCompetitor, double? previousPoints, double? lastFinisherPoints)
        {
            if (formula.Contains("[lastfin]"))
            {
                return EvaluatePointsExpression(formula, result, raceCompetitor, previousPoints, lastFinisherPoints);
            }
            // For example, a non-starter expression of [grid] with 12 counted competitors gives
            // the entry the points of row 12.
            return EvaluatePositionExpression(formula, result, raceCompetitor, previousPoints, lastFinisherPoints);
        }

        /// <summary>
        /// Evaluates a points expression with NCalc, answering the six bracketed parameters from
        /// the race data; names are lower-cased first, so matching ignores case.
        /// </summary>
        protected double EvaluatePointsExpression(string expression, IList<ConfirmedResult> result, RaceCompetitor rc, 
            double? previousPoints, double? lastFinisherPoints)
        {
            try
            {
                var formula = new Expression(expression);

                formula.EvaluateFunction += delegate { };

                formula.EvaluateParameter += delegate(string name, ParameterArgs args)
                {
                    switch (name.ToLower())
                    {
                        case "grid":
                            args.Result = GetNumberInRace(result);
                            break;
                        case "pp":
                            args.Result = previousPoints ?? 0;
                            break;
                        case "cls":
                            args.Result = GetNumberInClass(rc);
                            break;
                        case "members":
                            args.Result = GetNumberOfMembers(rc);
                            break;
                        case "maxheatgrid":
                            args.Result = GetMaxHeatGridSize(rc);
                            break;
                        case "lastfin":
                            // lastfin is null until the current walk has scored a finisher by
                            // position.
                            args.Result = lastFinisherPoints;
                            break;
                    }
                };

                return Convert.ToDouble(formula.Evaluate());
            } 
            catch (Exception e)
            {
                // Any parse or evaluation failure is logged as a warning and scores zero, so a bad
                // expression never stops the walk.
                LogManager.GetLogger(GetType()).Warn("Error calculating points using expression '" + expression + "'", e);
                return 0;
            }
        }

        /// <summary>
        /// Merge version of the points evaluator. Here [grid] is the raw count of merged results,
        /// and [cls] and [members] are counted in the merge's first event for the entry's class.
        /// </summary>
        protected double EvaluatePointsExpression(string expression, Merge merge, IList<MergeResult> result,  MergeResult cr, 
            double? previousPoints, double? lastFinisherPoints)
        {
            try
            {
                var formula = new Expression(expression);

                formula.EvaluateFunction += delegate { };

                formula.EvaluateParameter += delegate (string name, ParameterArgs args)
                {
                    switch (name.ToLower())
                    {
                        case "grid":
                            args.Result = result.Count;
                            break;
                        case "pp":
                            args.Result = previousPoints ?? 0;
                            break;
                        case "cls":
                            args.Result = GetNumberInClass(merge.Events.First(), cr.EventCompetitor.RaceClass.Id);
                            break;
                        case "members":
                            args.Result = GetNumberOfMembers(merge.Events.First(), cr.EventCompetitor.RaceClass.Id);
                            break;
                        case "maxheatgrid":
                            // Largest active field among the heat sessions that appear in any
                            // merged result and include the entry's group.
                            args.Result = GetMaxHeatGridSize(result, cr.EventCompetitor.Group);
                            break;
                        case "lastfin":
                            args.Result = lastFinisherPoints;
                            break;
                    }
                };

                return Convert.ToDouble(formula.Evaluate());
            }
            catch (Exception e)
            {
                LogManager.GetLogger(GetType()).Warn("Error calculating points using expression '" + expression + "'", e);
                return 0;
            }
        }

        /// <summary>
        /// Evaluates an expression to a position and returns that position's points, so the
        /// expression picks a row rather than a value.
        /// </summary>
        protected double EvaluatePositionExpression(string expression, IList<ConfirmedResult> result, RaceCompetitor rc, 
            double? previousPoints, double? lastFinisherPoints)
        {
            try
            {
                // performed for backwards compatibility
                double resultValue;
                if (double.TryParse(expression, out resultValue))
                {
                    return resultValue;
                }

                var formula = new Expression(expression);

                formula.EvaluateFunction += delegate { };

                formula.EvaluateParameter += delegate(string name, ParameterArgs args)
                {
                    switch (name.ToLower())
                    {
                        case "grid":
                            args.Result = GetNumberInRace(result);
                            break;
                        case "pp":
                            args.Result = previousPoints ?? 0;
                            break;
                        case "cls":
                            args.Result = GetNumberInClass(rc);
                            break;
                        case "members":
                            args.Result = GetNumberOfMembers(rc);
                            break;
                        case "maxheatgrid":
                            args.Result = GetMaxHeatGridSize(rc);
                            break;
                        case "lastfin":
                            args.Result = lastFinisherPoints;
                            break;
                    }
                };
                // Convert.ToInt16 rounds a fractional result to the nearest position; a result
                // outside the short range throws, is caught below and scores zero.
                var pos = Convert.ToInt16(formula.Evaluate());
                    
                // The chosen row is evaluated as a points expression, so the parameters still work
                // inside it; a missing row scores zero.
                return EvaluatePointsExpression(GetPoints(pos) ?? "0", result, rc, previousPoints, lastFinisherPoints);
            } 
            catch (Exception e)
            {
                LogManager.GetLogger(GetType()).Warn("Error calculating points using expression '" + expression + "'", e);
                return 0;
            }
        }

        /// <summary>
        /// Counts results that have a competitor not marked Removed; null entries are ignored.
        /// </summary>
        private static int GetNumberInRace(ICollection<ConfirmedResult> result)
        {
            return result.Where(r => r?.RaceCompetitor != null && !r.RaceCompetitor.Removed).Count();
        }

        /// <summary>
        /// Number of racing competitors in the whole event that share the competitor's class; a
        /// null competitor gives 0.
        /// </summary>
        private static int GetNumberInClass(RaceCompetitor raceCompetitor)
        {
            return raceCompetitor == null ? 0 : GetNumberInClass(raceCompetitor.Session.Event, raceCompetitor.RaceClassId);
        }

        private static int GetNumberInClass(Event evt, int clsId)
        {
            return evt.EventCompetitors.Count(c => c.RaceClass.Id == clsId && c.IsRacing);
        }

        /// <summary>
        /// Same count as the class count but limited to members.
        /// </summary>
        private static int GetNumberOfMembers(RaceCompetitor raceCompetitor)
        {
            return raceCompetitor == null ? 0 : GetNumberOfMembers(raceCompetitor.Session.Event, raceCompetitor.RaceClassId);
        }

        private static int GetNumberOfMembers(Event evt, int clsId)
        {
            return evt.EventCompetitors.Count(c => c.RaceClass.Id == clsId && c.IsRacing && c.IsMember);
        }

        /// <summary>
        /// Largest ActiveRaceCompetitors count among the event's heat sessions that include the
        /// competitor's group. It is 0 for a null competitor, a competitor without a group, or no
        /// such heats.
        /// </summary>
        private static int GetMaxHeatGridSize(RaceCompetitor raceCompetitor)
        {
            if (raceCompetitor == null)
            {
                return 0;
            }

            var heats = raceCompetitor.Session.Event.Sessions
                .Where(s => s.SessionType.Id == SessionTypeEnum.Heat && s.Groups.Any(g => g.Id == raceCompetitor.Group?.Id))
                .ToList();

            if (!heats.Any())
            {
                return 0;
            }

            return heats.Max(h => h.ActiveRaceCompetitors.Count);
        }

        /// <summary>
        /// Merge form of the heat size: candidate heats are the distinct sessions behind all merged
        /// results rather than the event's own sessions.
        /// </summary>
        private static int GetMaxHeatGridSize(IList<MergeResult> results, CompetitorGroup grp)
        {
            var heats = results.SelectMany(x => x.SessionResults.Select(r => r.Session)).Distinct()
                .Where(s => s.SessionType.Id == SessionTypeEnum.Heat && s.Groups.Any(g => g.Id == grp.Id))
                .ToList();

            if (!heats.Any())
            {
                return 0;
            }

            return heats.Max(h => h.ActiveRaceCompetitors.Count);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns the raw expression, or null when the position has no row or was set blank.
        /// </summary>
        public override string GetPoints(short position)
        {
            string points;
            _pointsMap.TryGetValue(position, out points);
            return points;
        }

        /// <summary>
        /// Only a row that parses as a plain number gives a value: "10" gives 10, while an
        /// expression such as "[grid]-1" or a missing row gives null.
        /// </summary>
        public override double? GetPointsValue(short position)
        {
            double? result = null;
            string pointString;
            if (_pointsMap.TryGetValue(position, out pointString))
            {
                double points;
                result = double.TryParse(pointString, out points) ? points : (double?)null;
            }
            return result;
        }

        public override string GetPointsForExclusion()
        {
            return _exPoints;
        }

        public override string GetPointsForNonStarter()
        {
            return _dnsPoints;
        }

        public override string GetPointsForNonFinisher()
        {
            return _dnfPoints;
        }

        /// <summary>
        /// Blank input is stored as null so the row does not extend the serialised Pts array.
        /// </summary>
        public override void SetPoints(short position, string points)
        {
            _pointsMap[position] = string.IsNullOrWhiteSpace(points) ? null : points;
        }

        /// <summary>
        /// Special expressions are stored as given; the race AssignPoints skips blank ones.
        /// </summary>
        public override void SetPointsForExclusion(string points)
        {
            _exPoints = points;
        }

        public override void SetPointsForNonStarter(string points)
        {
            _dnsPoints = points;
        }

        public override void SetPointsForNonFinisher(string points)
        {
            _dnfPoints = points;
        }

        #endregion
    }
}
