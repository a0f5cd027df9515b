/*
 * Holds one competitor's scores in a championship and works out the totals that rank them. Scores
 * holds ChampionshipScore entries, one per session or, when rounds are combined, one per round.
 * EnsureAllScores fills gaps with placeholders, SetScore and SetRoundScore store manual values,
 * and ClearScoresForEvent removes an event's entries. CalculateScoreToCount sets each entry's
 * Dropped flag from the championship's drop rules and returns the counted total; BestScore and
 * CalculateTotal(short) read those flags back later. Scores in abandoned rounds never add to a
 * total, and TotalScore, BestScore and CalculateScoreToCount add bonus points and subtract the
 * penalty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using System;

namespace RaceManagement.Core.Model.Championships
{
    /// <summary>
    /// Score as calculated for Competitor in a particular Championship
    /// </summary>
    [DebuggerDisplay("p{Position} {Competitor.Id} {Competitor.Name}")]
    public class CompetitorChampScores : IEntity
    {
        /// <summary>
        /// Pairs the round number with this competitor's entry in the event, for each score linked
        /// to an event; Item2 is null when the event has no matching entry. The list is built once,
        /// on the first read of Chassis, Engine or Team, and later changes to Scores are not seen.
        /// </summary>
        private readonly Lazy<IEnumerable<Tuple<short, EventCompetitor>>> _roundEventCompetitors;
        #region Constructors

        /// <summary>
        /// The lazy lambda reads Scores and Competitor only when first evaluated, so both must be
        /// set before Chassis, Engine or Team are read. This constructor leaves Scores unset; the
        /// other constructors chain here and then assign it.
        /// </summary>
        public CompetitorChampScores()
        {
            _roundEventCompetitors = new Lazy<IEnumerable<Tuple<short, EventCompetitor>>>(() =>
                Scores.Where(s => s.Event != null)
                    .Select(s => Tuple.Create(s.RoundNumber, s.Event.EventCompetitors.FirstOrDefault(c => c.Competitor.Id == Competitor.Id))).ToList());

            // Starting empty means no round earns bonus points until SetEligableBonusRounds or
            // SetRoundScore adds it.
            EligableBonusRounds = Array.Empty<int>();
        }

        /// <summary>
        /// Starts the competitor with an empty, mutable score list, so later Add calls work.
        /// </summary>
        public CompetitorChampScores(Competitor competitor)
            : this(competitor, new List<ChampionshipScore>())
        {
        }

        public CompetitorChampScores(Competitor competitor, List<ChampionshipScore> scores)
            : this()
        {
            Competitor = competitor;
            Scores = scores;
        }

        #endregion

        #region Properties

        public virtual int Id { get; set; }
        public virtual int Position { get; set; }
        public virtual Competitor Competitor { get; protected set; }

        #region Helpers

        /// <summary>
        /// Passed to every ChampionshipScore.Score call, so each entry picks its value according to
        /// the championship's members-only setting.
        /// </summary>
        private bool MembersOnly
        {
            get { return Competitor.Championship.MembersOnly; }
        }

        #endregion

        #region Scores

        public virtual IList<ChampionshipScore> Scores { get; protected set; }

        /// <summary>
        /// Builds a new list on each read, leaving out scores from abandoned rounds.
        /// </summary>
        public virtual IList<ChampionshipScore> CountableScores
        {
            get { return Scores.Where(NotAbandoned).ToList(); }
        }

        /// <summary>
        /// These three filters are lazy, so each enumeration sees the current contents of Scores,
        /// including entries added during EnsureAllScores.
        /// </summary>
        public virtual IEnumerable<ChampionshipScore> HeatScores
        {
            get { return Scores.Where(x => x.SessionTypeCode == "H"); }
        }

        public virtual IEnumerable<ChampionshipScore> PreFinalScores
        {
            get { return Scores.Where(x => x.SessionTypeCode == "PF"); }
        }

        public virtual IEnumerable<ChampionshipScore> FinalScores
        {
            get { return Scores.Where(x => x.SessionTypeCode == "F"); }
        }

        #endregion

        #region Score Modifiers

        public virtual short Tiebreak { get; set; }
        public virtual double? Penalty { get; set; }

        /// <summary>
        /// Counts every non-abandoned score, dropped ones included, with a missing value counted as
        /// 0. BestScore is the same sum without dropped entries.
        /// </summary>
        public virtual double TotalScore
        {
            get { return Scores.Where(NotAbandoned).Select(s => s.Score(MembersOnly).GetValueOrDefault()).Sum(x => x) + TotalBonusPoints - Penalty.GetValueOrDefault(); }
        }

        public virtual int[] EligableBonusRounds { get; protected set; }

        /// <summary>
        /// Merges the given rounds into the eligible set. Duplicates are removed, so adding a round
        /// twice has no effect.
        /// </summary>
        public virtual void SetEligableBonusRounds(HashSet<int> eligableChampRounds)
        {
            EligableBonusRounds = EligableBonusRounds.Concat(eligableChampRounds).Distinct().ToArray();
        }

        /// <summary>
        /// Removes every given round from the eligible set; rounds not in it are ignored.
        /// </summary>
        public virtual void SetIneligableBonusRounds(HashSet<int> eligableChampRounds)
        {
            EligableBonusRounds = EligableBonusRounds.Where((rn) => !eligableChampRounds.Contains(rn)).ToArray();
        }

        /// <summary>
        /// Sums the per-round values from BonusPoints, giving 0 when no round qualifies.
        /// </summary>
        public virtual double TotalBonusPoints
        {
            get
            {
                var bonusRounds = BonusPoints;
                return bonusRounds.Any() ? bonusRounds.Sum(x => x.Value) : 0;
            }
        }

        /// <summary>
        /// Maps round number to bonus points for each round that has a valued or event-linked
        /// score, a bonus entry in the championship, and a place in EligableBonusRounds. Example:
        /// the championship gives 10 points for round 3, round 3 is eligible, and the competitor
        /// has an event score in round 3, so the result is {3: 10}. A round with several bonus
        /// entries takes the first one's points.
        /// </summary>
        public virtual Dictionary<short, double> BonusPoints
        {
            get
            {
                var bonusRounds = Competitor.Championship.BonusPoints;
                // A championship without a bonus list yields an empty map, so TotalBonusPoints
                // becomes 0.
                if (bonusRounds == null)
                {
                    return new Dictionary<short, double>();
                }

                var eligableBonusRounds = EligableBonusRounds;
                return Scores
                    .Where(s => s.Score(MembersOnly).HasValue || s.Event != null)
                    .GroupBy(s => s.RoundNumber)
                    .Where(g => bonusRounds.Any(br => br.RoundNumber == g.Key) && eligableBonusRounds.Contains(g.Key))
                    .ToDictionary(x => x.Key, x => bonusRounds.Where(r => r.RoundNumber == x.Key).Select(t => t.Points).FirstOrDefault());
            }
        }

        #endregion

        #region Calculated Properties

        /// <summary>
        /// Reads AbandonedRounds each time the predicate runs, so a change to the abandoned set
        /// affects the next total.
        /// </summary>
        private Func<ChampionshipScore, bool> NotAbandoned
        {
            get { return s => !Competitor.Championship.AbandonedRounds.Contains(s.RoundNumber); }
        }

        /// <summary>
        /// Depends on the Dropped flags that CalculateScoreToCount set last; before any such call,
        /// no score is marked dropped unless stored that way.
        /// </summary>
        public virtual double BestScore
        {
            get
            {
                return Scores.Where(NotAbandoned).Where(x => !x.Dropped).Select(s => s.Score(MembersOnly).GetValueOrDefault())
                    .Sum(x => x) + TotalBonusPoints - Penalty.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Takes the chassis from the highest round with a non-blank value. Example: round 2 gives
        /// "A" and round 5 gives "B", so the result is "B". Null when no entry has one.
        /// </summary>
        public virtual string Chassis
        {
            get
            {
                return
                    _roundEventCompetitors.Value.Where(x => !string.IsNullOrWhiteSpace(x.Item2?.Chassis)).OrderByDescending(x => x.Item1).Select(x => x.Item2.Chassis).FirstOrDefault();
            }
        }

        public virtual string Engine
        {
            get
            {
                return
                    _roundEventCompetitors.Value.Where(x => !string.IsNullOrWhiteSpace(x.Item2?.Engine)).OrderByDescending(x => x.Item1).Select(x => x.Item2.Engine).FirstOrDefault();
            }
        }

        public virtual string Team
        {
            get
            {
                return
                    _roundEventCompetitors.Value.Where(x => !string.IsNullOrWhiteSpace(x.Item2?.TeamName)).OrderByDescending(x => x.Item1).Select(x => x.Item2.TeamName).FirstOrDefault();
            }
        }

        #endregion

        /// <summary>
        /// Sums all non-abandoned scores whether or not they are dropped, without bonus or penalty.
        /// </summary>
        private double CalculateTotal()
        {
            return Scores.Where(NotAbandoned)
                .Select(s => s.Score(MembersOnly).GetValueOrDefault())
                .Sum(x => x);
        }

        /// <summary>
        /// Calculate Best X based on number of events so far
        /// </summary>
        public virtual double CalculateScoreToCount(int numberOfRoundsSoFar)
        {
            // Before DropScoresFromRound is reached, every Dropped flag is cleared and the full
            // total counts. Example: DropScoresFromRound 4 with 3 rounds run means nothing is
            // dropped.
            if (numberOfRoundsSoFar < Competitor.Championship.DropScoresFromRound)
            {
                foreach (var score in Scores)
                {
                    score.Dropped = false;
                }
                return CalculateTotal() + TotalBonusPoints - Penalty.GetValueOrDefault();
            }

            // From that round on, the drop routine also rewrites each score's Dropped flag as a
            // side effect.
            return CalculateBestScore(numberOfRoundsSoFar);
        }

        private double CalculateBestScore(int numberOfRoundsSoFar)
        {
            // Only abandoned rounds up to the current round reduce the number of expected entries.
            int abandonedRounds = Competitor.Championship.AbandonedRounds.Count(x => x <= numberOfRoundsSoFar);
            if (Competitor.Championship.CombineRoundScores || Competitor.Championship.DropWholeRounds)
            {
                // Drops grow by one per round past DropScoresFromRound, up to RoundsToDrop.
                // Example: RoundsToDrop 2, DropScoresFromRound 4 and 5 rounds run gives min(2, 1)
                // = 1.
                int scoresToDrop = Math.Min(Competitor.Championship.RoundsToDrop, numberOfRoundsSoFar - Competitor.Championship.DropScoresFromRound);
                return CalculateDroppedRoundScore(Scores, scoresToDrop, numberOfRoundsSoFar, abandonedRounds) + TotalBonusPoints - Penalty.GetValueOrDefault();
            }

            // Heats, pre-finals and finals each drop on their own allowance. The expected and
            // abandoned counts are scaled by sessions per round; for example, 5 rounds with 2
            // heats per round and 1 abandoned round gives 10 expected heats and 2 abandoned. The
            // return values are discarded because only the Dropped flags matter here.
            CalculateDroppedScore(HeatScores, Competitor.Championship.HeatsToDrop, numberOfRoundsSoFar * Competitor.Championship.HeatsPerRound,
                abandonedRounds * Competitor.Championship.HeatsPerRound);

            CalculateDroppedScore(PreFinalScores, Competitor.Championship.PreFinalsToDrop, numberOfRoundsSoFar * Competitor.Championship.PreFinalsPerRound,
                abandonedRounds * Competitor.Championship.PreFinalsPerRound);

            CalculateDroppedScore(FinalScores, Competitor.Championship.FinalsToDrop, numberOfRoundsSoFar * Competitor.Championship.FinalsPerRound,
                abandonedRounds * Competitor.Championship.FinalsPerRound);

            // Reads the flags just set, and adds bonus points and the penalty.
            return BestScore;
        }

        private double CalculateDroppedRoundScore(IEnumerable<ChampionshipScore> scores, int scoresToDrop, int numberOfRoundsSoFar, int abandonedRounds)
        {
            double result = 0;
            // Totals each round by summing all its entries, with missing values counted as 0, so a
            // whole round is kept or dropped as one.
            var roundScores = scores
                .GroupBy(s => s.RoundNumber)
                .ToDictionary(g => g.Key, g => new { Total = g.Select(s => s.Score(MembersOnly).GetValueOrDefault()).Sum(x => x), Scores = g.ToList() });
            // Expected entries missing from Scores, less abandoned ones, use up the drop
            // allowance. Example: 2 drops allowed, 6 expected, 5 present and 0 abandoned leaves 1
            // drop. A result of zero or less drops nothing.
            int maxToDrop = scoresToDrop - Math.Max(0, (numberOfRoundsSoFar - scores.Count() - abandonedRounds));
            int droppedCount = 0;
            int droppedZeroCount = 0;
            // Rounds are visited in the order that Championship.ReverseScores gives on their
            // totals, with ties taken by lower round number first.
            foreach (var roundScore in Competitor.Championship.ReverseScores(roundScores, x => x.Value.Total).ThenBy(x => x.Key))
            {
                // A round is dropped only when the allowance remains and its total is positive, or
                // zero drops are allowed and still under MaximumZeroOrMissingScoresToCount. It
                // must also not be forced to count by MustCount, must hold at least one entry
                // without MustCountScore, and must not be a must-count or abandoned round.
                if (droppedCount < maxToDrop && (roundScore.Value.Total > 0 || (Competitor.Championship.CanDropZeroScores && (!Competitor.Championship.MaximumZeroOrMissingScoresToCount.HasValue || droppedZeroCount < Competitor.Championship.MaximumZeroOrMissingScoresToCount.Value))) && !MustCount(Competitor.Championship, roundScore.Value.Scores) && roundScore.Value.Scores.Any(x => !x.MustCountScore) && !Competitor.Championship.MustCountRounds.Contains(roundScore.Key) && !Competitor.Championship.AbandonedRounds.Contains(roundScore.Key))
                {
                    foreach (var score in roundScore.Value.Scores)
                        score.Dropped = true;
                    droppedCount++;
                    // Totals below 1 use up the zero-or-missing limit.
                    if (roundScore.Value.Total < 1)
                        droppedZeroCount++;
                }
                else
                {
                    // Flags are cleared explicitly, so a round dropped by an earlier call counts
                    // again when it no longer qualifies.
                    foreach (var score in roundScore.Value.Scores)
                        score.Dropped = false;
                    if (!Competitor.Championship.AbandonedRounds.Contains(roundScore.Key))
                    {
                        result += roundScore.Value.Total;
                    }
                }
            }
            // Excludes bonus and penalty; CalculateBestScore adds them.
            return result;
        }

        /// <summary>
        /// With exclusions set to None, no round is forced to count. Otherwise a round counts if
        /// any entry's MustCountOverride IsTrue. It also counts if any entry is excluded while
        /// rounds are combined, while the option is All, or while the option is FinalOnly and the
        /// entry is a final ("F").
        /// </summary>
        private bool MustCount(Championship championship, List<ChampionshipScore> scores)
        {
            if (championship.MustCountExclusions == MustCountExclusionOption.None)
                return false;

            return scores.Any(x => x.MustCountOverride.IsTrue()
                || x.Excluded && (championship.CombineRoundScores
                    || championship.MustCountExclusions == MustCountExclusionOption.All
                    || (championship.MustCountExclusions == MustCountExclusionOption.FinalOnly && x.SessionTypeCode == "F")));
        }

        private double CalculateDroppedScore(IEnumerable<ChampionshipScore> scores, int scoresToDrop, int numberOfRoundsSoFar, int abandonedRounds)
        {
            double result = 0;
            // Here numberOfRoundsSoFar and abandonedRounds hold session counts, already scaled by
            // the caller. A shortfall of entries reduces the drop allowance, as in the whole-round
            // version.
            int maxToDrop = scoresToDrop - Math.Max(0, (numberOfRoundsSoFar - scores.Count() - abandonedRounds));
            int droppedCount = 0;
            int droppedZeroCount = 0;
            // Ordered by ReverseScores on the score value, then by round, session code and session
            // number, so ties resolve the same way on each run.
            foreach (var score in Competitor.Championship.ReverseScores(scores, (x => x.Score(MembersOnly)))
                .ThenBy(x => x.RoundNumber).ThenBy(x => x.SessionTypeCode).ThenBy(x => x.SessionTypeNumber))
            {
                var scoreVal = score.Score(MembersOnly);
                // A null value fails the > 0 test, so a missing score is dropped only under the
                // zero-score rules. An excluded score may be dropped when exclusions are set to
                // None or its override IsFalse.
                if (droppedCount < maxToDrop && !score.MustCountScore && (scoreVal > 0 || (Competitor.Championship.CanDropZeroScores && (!Competitor.Championship.MaximumZeroOrMissingScoresToCount.HasValue || droppedZeroCount < Competitor.Championship.MaximumZeroOrMissingScoresToCount.Value))) && (Competitor.Championship.MustCountExclusions == MustCountExclusionOption.None ||
                                               !score.Excluded || score.MustCountOverride.IsFalse()) && !Competitor.Championship.MustCountRounds.Contains(score.RoundNumber) && !Competitor.Championship.AbandonedRounds.Contains(score.RoundNumber))
                {
                    score.Dropped = true;
                    droppedCount++;
                    // Scores below 1, or missing ones, count towards the
                    // zero limit.
                    if (scoreVal.GetValueOrDefault() < 1)
                        droppedZeroCount++;
                }
                else
                {
                    // Kept scores have their flag reset, undoing any drop from an earlier run.
                    score.Dropped = false;
                    if (!Competitor.Championship.AbandonedRounds.Contains(score.RoundNumber))
                    {
                        result += score.Score(MembersOnly) ?? 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes BestScore into account and uses DroppedScore override from score
        /// </summary>
        public virtual double CalculateTotal(short droppedScores)
        {
            return Scores.Where(NotAbandoned).Where(s => !s.Dropped).Select(s => s.Score(MembersOnly).GetValueOrDefault()).Sum(s => s);
        }

        /// <summary>
        /// Gets single score for given round. 
        /// </summary>
        public virtual Score GetRoundScore(short roundNumber)
        {
            // An abandoned round matches nothing here, so CreateScore returns the empty score.
            var scores = Scores.Where(NotAbandoned).Where(s => s.RoundNumber == roundNumber).ToList();
            return CreateScore(scores);
        }

        /// <summary>
        /// Set the league score for a round.
        /// </summary>
        public virtual ChampionshipScore SetRoundScore(short roundNumber, double? score)
        {
            // Matches the first entry in the round whatever its session type. Otherwise it creates
            // a combined-style placeholder with an empty session code.
            var championshipScore = Scores.FirstOrDefault(x => x.RoundNumber == roundNumber);
            if (championshipScore == null)
            {
                championshipScore = new ChampionshipScore
                {
                    RoundNumber = roundNumber,
                    Event = null,
                    SessionTypeCode = string.Empty,
                    SessionTypeNumber = 0,
                    TrueScore = 0
                };
                Scores.Add(championshipScore);
            }
            championshipScore.ManualScore = score;
            // The round becomes eligible for bonus points even when the score passed is null.
            SetEligableBonusRounds(new HashSet<int>(new int[] { roundNumber }));
            return championshipScore;
        }

        public virtual ChampionshipScore SetMustCount(Score score, bool mustCount)
        {
            ChampionshipScore championshipScore;
            // In combined mode an entry is found by round alone; otherwise ScoreNumber must match
            // SessionTypeNumber and the session code must match too.
            if (Competitor.Championship.CombineRoundScores)
            {
                championshipScore = Scores.FirstOrDefault(x => x.RoundNumber == score.RoundNumber);
            }
            else
            {
                championshipScore = Scores.FirstOrDefault(s => s.RoundNumber == score.RoundNumber
                    && s.SessionTypeCode == score.SessionTypeCode
                    && s.SessionTypeNumber == score.ScoreNumber);
            }

            if (championshipScore != null)
            {
                // Stores an override only when the request differs from the score's own MustCount.
                // Example: MustCount false with request true stores true, and request false stores
                // null. Returns null when no entry matches.
                championshipScore.MustCountOverride = mustCount != score.MustCount
                    ? (bool?)mustCount
                    : null;
            }
            return championshipScore;
        }

        public virtual Score GetScore(string sessionTypeCode, short roundNumber, short scoreNumber)
        {
            var scores =
                Scores.Where(NotAbandoned)
                    .Where(
                        s =>
                            s.RoundNumber == roundNumber && s.SessionTypeCode == sessionTypeCode &&
                            s.SessionTypeNumber == scoreNumber)
                    .ToList();
            return CreateScore(scores);
        }

        private Score CreateScore(List<ChampionshipScore> scores)
        {
            // Without entries, the result has an empty session code, round 0 and a null value.
            if (scores.Count == 0)
                return new Score(string.Empty, 0, 0, null, false, false, "", false, false, null);
            if (scores.Count == 1)
                return new Score(scores[0].SessionTypeCode, scores[0].RoundNumber, scores[0].SessionTypeNumber, scores[0].Score(MembersOnly), scores[0].Dropped, scores[0].Excluded, scores[0].ExclusionCode, scores[0].MustCountScore, scores[0].ManualScore.HasValue, scores[0].Position);
            // Several entries merge into one round-level score: values are summed, dropped if any
            // entry is, excluded only if all are, and the first exclusion code of the excluded
            // entries is used. The position is null.
            return new Score(string.Empty, scores.First().RoundNumber, 0, scores.Sum(s => s.Score(MembersOnly)), scores.Any(s => s.Dropped), scores.All(s => s.Excluded), scores.Where(s => s.Excluded).Select(s => s.ExclusionCode).FirstOrDefault(), scores.Any(s => s.MustCountScore), scores.Any(s => s.ManualScore.HasValue), null);
        }

        /// <summary>
        /// Sets only a manual override for the score
        /// </summary>
        public virtual ChampionshipScore SetScore(string sessionTypeCode, short roundNumber, short scoreNumber, double? score)
        {
            // Unlike SetRoundScore, this needs an exact session match and does not change bonus
            // eligibility.
            var championshipScore = Scores.FirstOrDefault(s => s.RoundNumber == roundNumber
                && s.SessionTypeCode == sessionTypeCode
                && s.SessionTypeNumber == scoreNumber);
            if (championshipScore == null)
            {
                championshipScore = new ChampionshipScore
                {
                    RoundNumber = roundNumber,
                    Event = null,
                    SessionTypeCode = sessionTypeCode,
                    SessionTypeNumber = scoreNumber,
                    TrueScore = 0
                };
                Scores.Add(championshipScore);
            }
            championshipScore.ManualScore = score;
            return championshipScore;
        }

        /// <summary>
        /// Ensures Scores-collection contains scoregroup for all rounds of the championship
        /// </summary>
        public virtual void EnsureAllScores(int numberOfRounds, Dictionary<int, DateTime> roundDates)
        {
            for (int i = 1; i <= numberOfRounds; i++)
            {
                // Without a date for the round, the competitor is treated as a non-member for it.
                var roundDate = roundDates.TryGetValue(i, out var date) ? (DateTime?)date : null;
                var championship = Competitor.Championship;
                // A member needs a membership start on or before the round date. Example:
                // membership starting after round 3's date makes round 3 a non-member round.
                bool isMember = roundDate.HasValue && Competitor.MembershipStartDate.HasValue && Competitor.MembershipStartDate.Value <= roundDate.Value;
                // Non-member rounds are forced to count only in members-only championships with
                // MustCountNonMemberRounds set.
                bool mustCount = championship.MembersOnly && championship.MustCountNonMemberRounds.IsTrue() && !isMember;
                // Combined mode keeps one entry per round with a null TrueScore; manual
                // placeholders from SetRoundScore use 0 instead.
                if (championship.CombineRoundScores)
                {
                    var existingScore = Scores.FirstOrDefault(x => x.RoundNumber == i);
                    if (existingScore == null)
                        Scores.Add(new ChampionshipScore
                        {
                            RoundNumber = (short)i,
                            Event = null,
                            SessionTypeCode = string.Empty,
                            SessionTypeNumber = 0,
                            TrueScore = null,
                            IsMember = isMember,
                            MustCount = mustCount
                        });
                    else if (existingScore.Event == null)
                    {
                        // Only entries without an event get their membership flags refreshed;
                        // event-linked entries keep theirs.
                        existingScore.IsMember = isMember;
                        existingScore.MustCount = mustCount;
                    }
                }
                else
                {
                    // Ensure heats
                    for (int heatNum = 1; heatNum <= Competitor.Championship.HeatsPerRound; heatNum++)
                    {
                        // HeatScores is re-evaluated on each pass, so heats added earlier in this
                        // loop are found and not added twice.
                        var existingHeat = HeatScores.FirstOrDefault(x => x.RoundNumber == i && x.SessionTypeCode == "H" && x.SessionTypeNumber == heatNum);
                        if (existingHeat == null)
                            Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = (short)i,
                                Event = null,
                                SessionTypeCode = "H",
                                SessionTypeNumber = (short)heatNum,
                                IsMember = isMember,
                                MustCount = mustCount
                            });
                        else if (existingHeat.Event == null)
                        {
                            existingHeat.IsMember = isMember;
                            existingHeat.MustCount = mustCount;
                        }
                    }

                    // Ensure pre-finals
                    for (int prefinalNum = 1; prefinalNum <= Competitor.Championship.PreFinalsPerRound; prefinalNum++)
                    {
                        // Each of HeatsPerRound, PreFinalsPerRound and FinalsPerRound entries is
                        // created with session numbers from 1 upward. A count of 0 adds none of
                        // that type.
                        var existingPreFinal = PreFinalScores.FirstOrDefault(x => x.RoundNumber == i && x.SessionTypeCode == "PF" && x.SessionTypeNumber == prefinalNum);
                        if (existingPreFinal == null)
                            Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = (short)i,
                                Event = null,
                                SessionTypeCode = "PF",
                                SessionTypeNumber = (short)prefinalNum,
                                IsMember = isMember,
                                MustCount = mustCount
                            });
                        else if (existingPreFinal.Event == null)
                        {
                            existingPreFinal.IsMember = isMember;
                            existingPreFinal.MustCount = mustCount;
                        }
                    }

                    // Ensure finals
                    for (int finalNum = 1; finalNum <= Competitor.Championship.FinalsPerRound; finalNum++)
                    {
                        var existingFinal = FinalScores.FirstOrDefault(x => x.RoundNumber == i && x.SessionTypeCode == "F" && x.SessionTypeNumber == finalNum);
                        if (existingFinal == null)
                            Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = (short)i,
                                Event = null,
                                SessionTypeCode = "F",
                                SessionTypeNumber = (short)finalNum,
                                IsMember = isMember,
                                MustCount = mustCount
                            });
                        else if (existingFinal.Event == null)
                        {
                            existingFinal.IsMember = isMember;
                            existingFinal.MustCount = mustCount;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes scores for the respective event id
        /// </summary>
        public virtual void ClearScoresForEvent(int eventId)
        {
            // The matches are copied to a list first, because removing from Scores while
            // enumerating it would throw.
            foreach (var score in Scores.Where(s => s.Event != null && s.Event.Id == eventId).ToList())
                Scores.Remove(score);
        }

        public virtual bool HasEligableScores(int numberOfRoundsCompleted)
        {
            // Only mandatory rounds already completed are checked. Example: mandatory rounds {2,
            // 5} after 4 completed rounds checks only round 2.
            var mandatoryRounds = Competitor.Championship.MandatoryRounds == null ? new List<int>() :
                Competitor.Championship.MandatoryRounds.Where(x => x <= numberOfRoundsCompleted).ToList();
            if (mandatoryRounds.Any())
            {
                // A round counts as attended when any non-abandoned entry in it has a value, so an
                // abandoned mandatory round makes the result false.
                var attendedRounds = CountableScores.Where(s => s.Score(MembersOnly).HasValue)
                .GroupBy(x => x.RoundNumber).ToDictionary(x => (int)x.Key, x => x);
                if (mandatoryRounds.Any(x => !attendedRounds.ContainsKey(x)))
                    return false;
            }
            // At least one valued score is needed; in members-only championships it must come from
            // a round where the competitor was a member.
            return CountableScores.Any(s => s.Score(MembersOnly).HasValue && (!Competitor.Championship.MembersOnly || s.IsMember));
        }
        #endregion
    }
}
