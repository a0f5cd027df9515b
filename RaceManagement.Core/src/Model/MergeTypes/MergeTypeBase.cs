/*
 * Builds class-keyed standings from confirmed session results and from the results of earlier
 * merges. CalculateResult flattens every source into MergeSessionResult rows with per-class
 * positions and gathers them under a competitor, name or team key. It hands that lookup to the
 * subclass's BuildResult, then numbers the returned list in order. Subclasses supply BuildResult
 * and FormatResult. The base class adds dropped-score selection, recursive tiebreak numbering and
 * per-session breakdown strings built on FormatResult, and these helpers change the Dropped,
 * Tiebreak and TiebreakText values on the objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.MergeTiebreaks;

namespace RaceManagement.Core.Model.MergeTypes;

public abstract class MergeTypeBase : IEntity
{
    /// <summary>
    /// Receives each grouping key with all of its session rows; the order of the returned list
    /// becomes the Position numbering in CalculateResult.
    /// </summary>
    protected abstract IList<MergeResult> BuildResult(ILookup<Grouping, MergeSessionResult> resultLookup, MergeGrouping grouping, MergeOptions option, IReadOnlyCollection<MergeTiebreak> tiebreaks, GridOption bestLaptimeOption, int scoresToCount, TimeStamp.Precision maxPrecision, Func<EventCompetitor, bool> groupFilter, Func<string, string, string> classKeySelector);

    /// <summary>
    /// Text for one session cell; GetSessionValue adds the counted or dropped markers around it.
    /// </summary>
    protected abstract string FormatResult(MergeSessionResult mergeSessionResult);
    
    public virtual int Id { get; set; }

    public virtual string Name { get; set; }

    /// <summary>
    /// Generate "standings"
    /// </summary>
    /// <param name="classKeySelector">Defines how to create the class groups - could be by subclass as well </param>
    public virtual ILookup<string, MergeResult> CalculateResult(IEnumerable<MergeSourceSession> sourceSessions, 
        IEnumerable<Merge> sourceMerges, 
        MergeGrouping grouping, 
        MergeOptions option, bool multiEvent, IReadOnlyCollection<MergeTiebreak> tiebreaks, GridOption bestLaptimeOption, int scoresToCount, Func<EventCompetitor, bool> groupFilter, Func<string,string, string> classKeySelector)
    {
        // Rows are kept only when the result has an event competitor who is racing and passes
        // groupFilter. Within each session they are grouped by class key and sorted by Position,
        // and the index in that order becomes the class position, so overall positions 2, 5 and 7
        // in one class give class positions 1, 2 and 3.
        var sessionResults = sourceSessions.SelectMany(s => s.Session.ConfirmedResults.Where(cr => cr?.RaceCompetitor?.EventCompetitor != null && cr.RaceCompetitor.IsRacing && groupFilter(cr.RaceCompetitor.EventCompetitor)).GroupBy(cr => classKeySelector(cr.ClassCode, cr.SubClass), cr => cr)
            .SelectMany(g => g.OrderBy(cr => cr.Position).Select((cr, cp) => CreateMergeSessionResult(s, cr, cp))))
            .Concat(sourceMerges.Select((m, seq) => new
                    {
                        m,
                        seq = seq + 51
                    })
                .SelectMany(x => x.m.Results.GroupBy(r => classKeySelector(r.CompetitorClassCode, r.CompetitorSubClass), r => r).SelectMany(g => g.OrderBy(r => r.Position).Select((r, cp) => CreateMergeSessionResult(x.m, x.seq, r, cp)))))
            .ToList();

        // Takes the smallest Precision value across rows; rows without a Session, such as
        // merge-derived ones, count as Thousandths, as does an empty set.
        var maxPrecision = sessionResults.Count > 0 ? sessionResults.Min(x => x.Session?.MaxPrecision ?? TimeStamp.Precision.Thousandths) : TimeStamp.Precision.Thousandths;
        // Passed to FormatClassGroupCode so class codes can be shown when more than one class
        // takes part.
        var multiCls = sessionResults.GroupBy(x => x.EventCompetitor.RaceClass.Code).Count() > 1;
        var multiGroup = sessionResults.GroupBy(x => x.EventCompetitor.CompetitorGroupCode).Count() > 1;
        // True only if every class has exactly one distinct non-zero championship id. A class
        // whose competitors all lack a championship yields a count of 0 and makes this false.
        var singleChamp = sessionResults.GroupBy(x => x.EventCompetitor.RaceClass.Code).Select(x => x.Select(c => c.EventCompetitor?.Competitor?.Championship?.Id ?? 0).Where(c => c > 0).GroupBy(c => c).Count()).All(x => x == 1);

        // Results whose grouping key is null, empty or whitespace are dropped, e.g. team grouping
        // with no team name. Entries are matched by Key alone through GroupingComparer, so the
        // other Grouping fields come from the first result seen for that key.
        var competitorLookup = sessionResults.Select(x => new
        {
            Grouping = Grouping(x, multiCls, multiGroup, singleChamp),
            X = x
        }).Where(x => !string.IsNullOrWhiteSpace(x.Grouping.Key)).ToLookup(x => x.Grouping, x => x.X, new GroupingComparer());

        // groupFilter and classKeySelector are passed on unchanged so BuildResult can filter and
        // key rows the same way.
        var result = BuildResult(competitorLookup, grouping, option, tiebreaks, bestLaptimeOption, scoresToCount, maxPrecision, groupFilter, classKeySelector);

        // Positions run across the whole list, not per class. A returned order of A1, B1, A2 gives
        // positions 1, 2 and 3 even though the lookup later splits them by class.
        var p = 1;

        foreach (var mergeResult in result)
        {
            mergeResult.Position = p++;
        }

        // Standings are regrouped by the class key built from each result's own class and subclass
        // codes.
        return result.ToLookup(x => classKeySelector(x.CompetitorClassCode, x.CompetitorSubClass));

        // Captures grouping and multiEvent from the enclosing call. The key it builds decides
        // which rows become one standings entry.
        Grouping Grouping(MergeSessionResult source, bool isMultiCls, bool isMultiGrp, bool isSingleChamp)
        {
            // A null team name becomes an empty key, and that key is then filtered out before the
            // lookup is built.
            if (grouping == MergeGrouping.Team)
            {
                return new Grouping()
                {
                    Key = source.EventCompetitor.TeamName ?? "",
                    Name = source.EventCompetitor.TeamName ?? "",
                    ClassCode = source.EventCompetitor.FormatClassGroupCode(isMultiCls, isMultiGrp)
                };
            }

            if (multiEvent)
            {
                // Keying by Competitor.Id joins one competitor's entries from different events
                // into a single entry.
                if (isSingleChamp)
                {
                    return new Grouping
                    {
                        Key = source.EventCompetitor.Competitor.Id.ToString(),
                        EventCompetitor = source.EventCompetitor,
                        Number = source.EventCompetitor.Number,
                        Name = source.EventCompetitor.Name,
                        ResultsNickname = source.EventCompetitor?.Competitor?.ResultsNickname,
                        ClassCode = source.EventCompetitor.FormatClassGroupCode(isMultiCls, isMultiGrp),
                        SubClass =  source.EventCompetitor.Competitor.SubClass,
                    };
                }
                
                // Without a single championship, rows are joined by competitor name, so identical
                // names from different events merge. EventCompetitor is left unset here.
                return new Grouping
                {
                    Key = source.EventCompetitor.Name,
                    Number = source.EventCompetitor.Number,
                    Name = source.EventCompetitor.Name,
                    ResultsNickname = source.EventCompetitor?.Competitor?.ResultsNickname,
                    ClassCode = source.EventCompetitor.FormatClassGroupCode(isMultiCls, isMultiGrp),
                    SubClass =  source.EventCompetitor.Competitor.SubClass,

                };
            }
            // For a single event, each event entry is its own standings row.
            return new Grouping
            {
                Key = source.EventCompetitor.Id.ToString(),
                EventCompetitor = source.EventCompetitor,
                Number = source.EventCompetitor.Number,
                Name = source.EventCompetitor.Name,
                ResultsNickname = source.EventCompetitor?.Competitor?.ResultsNickname,
                ClassCode = source.EventCompetitor.FormatClassGroupCode(isMultiCls, isMultiGrp),
                SubClass =  source.EventCompetitor.Competitor.SubClass,
            };
        }
    }

    /// <summary>
    /// Only Key decides identity; the other fields are display data taken from the first row seen
    /// for that key.
    /// </summary>
    protected class Grouping
    {
        public string Key { get; set; }

        public EventCompetitor EventCompetitor { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string ResultsNickname { get; set; }
        
        public string ClassCode { get; set; }
        
        public string SubClass { get; set; }
    }

    /// <summary>
    /// Matches on Key with the default ordinal, case-sensitive string comparison.
    /// </summary>
    protected class GroupingComparer : IEqualityComparer<Grouping>
    {
        /// <inheritdoc />
        public bool Equals(Grouping x, Grouping y)
        {
            return x.Key.Equals(y.Key);
        }

        /// <inheritdoc />
        public int GetHashCode(Grouping obj)
        {
            return obj.Key.GetHashCode();
        }
    }

    /// <summary>
    /// classPosition is a zero-based index, hence the +1. Laps default to 0, and the best lap
    /// prefers the merge's overall lap time.
    /// </summary>
    protected virtual MergeSessionResult CreateMergeSessionResult(Merge merge, int sequence, MergeResult mergeResult, int classPosition)
    {
        return new MergeSessionResult
        {
            Merge = merge,
            SessionSequence = sequence,
            EventCompetitor = mergeResult.EventCompetitor,
            Position = (short)mergeResult.Position,
            ClassPosition = (short)(classPosition + 1),
            NumberOfLaps = mergeResult.OverallLaps ?? 0,
            RaceTime = mergeResult.OverallRaceTime,
            BestLapTime = mergeResult.OverallLaptime ?? mergeResult.BestLapTime,
            Points = mergeResult.HeatPoints,
        };
    }

    /// <summary>
    /// Best lap, its timestamp and the second-best lap are cleared when the result is excluded or
    /// the best lap is zero, so they play no part in lap-based comparisons.
    /// </summary>
    protected virtual MergeSessionResult CreateMergeSessionResult(MergeSourceSession sourceSession, ConfirmedResult confirmedResult, int classPosition)
    {
        return new MergeSessionResult
        {
            Session = sourceSession.Session,
            SessionSequence = sourceSession.Sequence,
            SessionCode = sourceSession.Code,

            EventCompetitor = confirmedResult.RaceCompetitor.EventCompetitor,
            Position = confirmedResult.Position,
            ClassPosition = (short)(classPosition+1),
            NumberOfLaps = confirmedResult.Laps,
            RaceTime = confirmedResult.RaceTime,
            BestLapTime = confirmedResult.IsExcluded || confirmedResult.BestLapTime == TimeStamp.Zero ? null : confirmedResult.BestLapTime,
            BestLapTimestamp = confirmedResult.IsExcluded || confirmedResult.BestLapTime == TimeStamp.Zero ? null : confirmedResult.BestLapTimestamp,
            SecondBestLapTime = confirmedResult.IsExcluded || confirmedResult.BestLapTime == TimeStamp.Zero ? null : confirmedResult.SecondBestLapTime,
            Points = confirmedResult.HeatPoints,
            MustCountScore = confirmedResult.MustCountHeatPoints,
            Excluded = confirmedResult.IsExcluded,
            ExclusionCode = confirmedResult.ExclusionCode,
            Starter = confirmedResult.Starter,
        };
    }

    /// <summary>
    /// Must-count scores are checked first and are wrapped in asterisks even when the text is
    /// blank. Dropped, non-blank values are wrapped in parentheses, so a dropped "12" shows as
    /// "(12)".
    /// </summary>
    public virtual string GetSessionValue(MergeSessionResult mergeSessionResult)
    {
        var formatResult = FormatResult(mergeSessionResult);
        if (mergeSessionResult.MustCountScore)
        {
            return $"*{formatResult}*";
        }
        if (mergeSessionResult.Dropped.HasValue)
        {
            if (mergeSessionResult.Dropped.Value && !string.IsNullOrWhiteSpace(formatResult))
            {
                return $"({formatResult})";
            }
        }
        return formatResult;
    }

    /// <summary>
    /// Joins the values of several rows for one sequence with a bare comma.
    /// </summary>
    public virtual string GetSessionValue(IEnumerable<MergeSessionResult> mergeSessionResults)
    {
        return string.Join(",", mergeSessionResults.Select(GetSessionValue));
    }

    /// <summary>
    /// Returns the counted rows and the dropped rows. Must-count rows come first, then the others
    /// in input order, so the caller must pass the others best first. A scoresToCount of 0 counts
    /// everything. With a limit of 3, must-count [M] and others [a, b, c, d], the counted rows are
    /// M, a and b, and c and d are dropped. Must-count rows are always counted, even past the
    /// limit.
    /// </summary>
    protected (IList<MergeSessionResult>, IList<MergeSessionResult>) CalculateDroppedScores(IEnumerable<MergeSessionResult> sessionResults, int scoresToCount)
    {
        var mergeList = new List<MergeSessionResult>();
        var mergeDropped = new List<MergeSessionResult>();

        var list = sessionResults.Aggregate((must: new List<MergeSessionResult>(), mustNot: new List<MergeSessionResult>()), (agg, r) =>
        {
            if (r.MustCountScore)
            {
                agg.must.Add(r);
            }
            else
            {
                agg.mustNot.Add(r);
            }

            return agg;
        });

        var must = list.must;
        var mustNot = list.mustNot;

        foreach(var obj in must.Concat(mustNot))
        {
            if (scoresToCount == 0 || obj.MustCountScore || mergeList.Count < scoresToCount)
            {
                mergeList.Add(MarkAsCounted(obj));
            }
            else
            {
                mergeDropped.Add(MarkAsDropped(obj));
            }
        }
        return (mergeList, mergeDropped);
    }

    protected MergeSessionResult MarkAsDropped(MergeSessionResult mergeSessionResult)
    {
        mergeSessionResult.Dropped = true;

        return mergeSessionResult;
    }

    protected MergeSessionResult MarkAsCounted(MergeSessionResult mergeSessionResult)
    {
        mergeSessionResult.Dropped = false;

        return mergeSessionResult;
    }

    /// <summary>
    /// Within each class group, results with an equal OverallResult are tied. A result with no tie
    /// has its tiebreak reset to 0 with empty text.
    /// </summary>
    protected void ApplyTiebreaks(ILookup<string, MergeResult> mergeGroups, IReadOnlyCollection<MergeTiebreak> tiebreaks)
    {
        foreach (var mergeGroup in mergeGroups)
        {
            foreach (var result in mergeGroup.GroupBy(x => x.OverallResult))
            {
                if (result.Count() == 1)
                {
                    var singleResult = result.First();
                    singleResult.Tiebreak = 0;
                    singleResult.TiebreakText = string.Empty;
                    continue;
                }

                // Each tied set starts at tiebreak level 0 with tie value 1, and every entry
                // starts with empty text.
                ApplyTiebreak(0, 1, tiebreaks, result.Select(mr => Tuple.Create("", mr)).ToArray());
            }
        }
    }

    /// <summary>
    /// Tiebreak level N splits the tied set into ordered subsets. A single-entry subset takes the
    /// next tie value, and a larger one recurses to level N+1 from the current value. Example: x, y
    /// and z split into [x] and [y, z], so x gets 1; level 1 then splits [z] and [y], giving z 2
    /// and y 3.
    /// </summary>
    private static void ApplyTiebreak(int tiebreakLevel, int tieValue, IReadOnlyCollection<MergeTiebreak> tiebreaks, IReadOnlyCollection<Tuple<string, MergeResult>> tiedResults)
    {
        var tValue = tieValue;
        
        var mergeTiebreaks = tiebreaks.ToArray();

        if (mergeTiebreaks.Length > tiebreakLevel)
        {
            var mergeTiebreak = mergeTiebreaks[tiebreakLevel];
            
            var subset = mergeTiebreak.Tiebreak.ApplyTiebreak(tiedResults, mergeTiebreak.ApplyTo);

            foreach (var set in subset)
            {
                if (set.Count() == 1)
                {
                    var tie = set.First();

                    tie.Item2.Tiebreak = tValue++;
                    tie.Item2.TiebreakText = tie.Item1.Trim();
                    continue;
                }
                
                // After recursing, the value moves past every entry in the subset so the next
                // subset keeps numbering after them.
                ApplyTiebreak(tiebreakLevel+1, tValue, tiebreaks, set);
                tValue += set.Count();
            }

        }
        else
        {
            // When no tiebreaks remain, the still-tied entries get consecutive values in their
            // current order.
            foreach (var mergeResult in tiedResults)
            {
                mergeResult.Item2.Tiebreak = tValue++;
                mergeResult.Item2.TiebreakText = mergeResult.Item1.Trim();
            }

        }

    }

    /// <summary>
    /// Returns an empty array when there are no session rows. Otherwise the values come from the
    /// breakdown keyed by session sequence.
    /// </summary>
    public virtual string[] BuildBreakdown(MergeResult result, MergeBreakdownOption breakdownOption)
    {
        if (result.SessionResults.Count == 0)
        {
            return new string[] { };
        }

        var ordered = result.BuildBreakdown();

        var maxSeq = ordered.Max(x => x.Key);

        if (breakdownOption != MergeBreakdownOption.Combined)
        {
            // Gives one slot per sequence from 1 to the highest sequence, blank where a sequence
            // has no value, so keys 1 and 3 give [v1, "", v3]. A merge row at sequence 51 produces
            // 51 slots.
            return Enumerable.Range(1, maxSeq).Select(x => ordered.TryGetValue(x, out var resultSet) ? GetSessionValue(resultSet) : string.Empty).ToArray();
        }

        // The combined option lists only the sequences present, in the breakdown's own order.
        return ordered.Select(x => GetSessionValue(x.Value)).ToArray();
    }
}
