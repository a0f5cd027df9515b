/*
 * Unit tests of result rules built from in-memory model objects, with no database or service:
 * merged heat results (points low-high, points high-low and finishing position) with tiebreaks,
 * combined qualifying, a points scheme, championship tables, place, point and grid penalties, and
 * recalculation after a starter override. The Entry and Result helpers build competitors in one
 * junior class and confirmed results carrying heat points and a best lap. Several results lists
 * keep a null at index 0 ahead of position 1, and the penalty and points calls take them in that
 * shape.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Core.Model.Penalties;
using RaceManagement.Core.Model.PointSchemes;
using RaceManagement.Core.Model.SessionTypes;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class ResultRulesTests
    {
        /// <summary>
        /// Shared class for every entry, so all competitors in these tests are in the same class.
        /// </summary>
        private static readonly RaceClass Juniors = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors" };

        /// <summary>
        /// Builds a racing competitor whose race, event and driver ids all equal the given id,
        /// named "Driver" plus its number; a test needing a second race entry for the same driver
        /// reuses its EventCompetitor under a new id.
        /// </summary>
        private static RaceCompetitor Entry(int id, string number)
        {
            var competitor = new Competitor { Id = id, Number = number, Name = "Driver " + number, RaceClass = Juniors };
            return new RaceCompetitor
            {
                Id = id,
                EventCompetitor = new EventCompetitor { Id = id, Competitor = competitor, IsRacing = true }
            };
        }

        /// <summary>
        /// The starter flag also sets Finisher, so a non-starter built here is never a finisher;
        /// tests pass a best lap of 0 seconds for a competitor that set no lap.
        /// </summary>
        private static ConfirmedResult Result(Session session, RaceCompetitor rc, short position, double heatPoints, double bestLapSeconds, bool starter = true)
        {
            return new ConfirmedResult
            {
                Session = session,
                RaceCompetitor = rc,
                Position = position,
                Starter = starter,
                Finisher = starter,
                TrueHeatPoints = heatPoints,
                TrueBestLapTime = TimeStamp.FromSeconds(bestLapSeconds)
            };
        }

        [Fact]
        public void SummedHeatPointsRankLowestFirstAndBestLapBreaksTheTie()
        {
            var a = Entry(1, "11");
            var b = Entry(2, "22");
            var c = Entry(3, "33");
            var heat1 = new Session { Id = 1, Name = "Heat 1" };
            heat1.ConfirmedResults = new List<ConfirmedResult> { Result(heat1, a, 1, 0, 30.1), Result(heat1, b, 2, 2, 30.5), Result(heat1, c, 3, 3, 31.0) };
            var heat2 = new Session { Id = 2, Name = "Heat 2" };
            heat2.ConfirmedResults = new List<ConfirmedResult> { Result(heat2, b, 1, 0, 30.0), Result(heat2, a, 2, 2, 30.2), Result(heat2, c, 3, 3, 30.9) };

            // Best lap is the only tiebreak, so the tie on points can be settled only by the laps.
            var tiebreaks = new[] { new MergeTiebreak { Tiebreak = new BestLaptimeMergeTiebreak(), ApplyTo = MergeTiebreakApplication.Both } };
            // Heat points are summed per driver: A 0 + 2 = 2, B 2 + 0 = 2, C 3 + 3 = 6, and the
            // lowest total ranks first.
            var result = new PointsLowHighMergeType().CalculateResult(
                    new[] { new MergeSourceSession(heat1, 1, "H1"), new MergeSourceSession(heat2, 2, "H2") },
                    new Merge[0], MergeGrouping.Driver, MergeOptions.Sum, false, tiebreaks, GridOption.None, 0, ec => true, (cls, sub) => "")
                .SelectMany(g => g)
                .OrderBy(r => r.Position)
                .ToList();

            // A and B both have 2 points; B's 30.0 lap beats A's 30.1.
            Assert.Equal(new[] { "22", "11", "33" }, result.Select(r => r.CompetitorNumber));
            Assert.Equal(new double?[] { 2, 2, 6 }, result.Select(r => r.OverallPoints));
            // The competitor who wins the tie carries the lower tiebreak value.
            Assert.True(result[0].Tiebreak < result[1].Tiebreak);
        }

        /// <summary>
        /// Each tiebreak type gets the same data; whichever rule runs, a best lap of 0 must not
        /// count as the fastest lap.
        /// </summary>
        [Theory]
        [InlineData(typeof(BestLaptimeMergeTiebreak))]
        [InlineData(typeof(BestLaptimeInLastRaceMergeTiebreak))]
        [InlineData(typeof(TotalScoreThenCountbackThenBestLapMergeTiebreak))]
        public void ATiedCompetitorWithoutALapRanksBehindOneWithALap(System.Type tiebreak)
        {
            var a = Entry(1, "11");
            var b = Entry(2, "22");
            var c = Entry(3, "33");
            var heat1 = new Session { Id = 1, Name = "Heat 1" };
            // Heat 2 starts an hour after heat 1, which gives the two heats an order in time.
            heat1.SetRaceStartTime(TimeStamp.FromSeconds(10), new System.DateTime(2026, 5, 1, 10, 0, 0), TimeStamp.FromSeconds(10));
            heat1.ConfirmedResults = new List<ConfirmedResult> { Result(heat1, a, 1, 0, 30.1), Result(heat1, b, 2, 2, 0), Result(heat1, c, 3, 3, 31.0) };
            var heat2 = new Session { Id = 2, Name = "Heat 2" };
            heat2.SetRaceStartTime(TimeStamp.FromSeconds(10), new System.DateTime(2026, 5, 1, 11, 0, 0), TimeStamp.FromSeconds(10));
            heat2.ConfirmedResults = new List<ConfirmedResult> { Result(heat2, b, 1, 0, 0), Result(heat2, a, 2, 2, 30.2), Result(heat2, c, 3, 3, 30.9) };

            // Activator builds the tiebreak from its type, which needs a parameterless
            // constructor.
            var tiebreaks = new[] { new MergeTiebreak { Tiebreak = (MergeTiebreakBase)System.Activator.CreateInstance(tiebreak), ApplyTo = MergeTiebreakApplication.Both } };
            // Totals are as in the test above: A and B 2 each, C 6.
            var result = new PointsLowHighMergeType().CalculateResult(
                    new[] { new MergeSourceSession(heat1, 1, "H1"), new MergeSourceSession(heat2, 2, "H2") },
                    new Merge[0], MergeGrouping.Driver, MergeOptions.Sum, false, tiebreaks, GridOption.None, 0, ec => true, (cls, sub) => "")
                .SelectMany(g => g)
                .OrderBy(r => r.Position)
                .ToList();

            // A and B both have 2 points; B set no lap in either heat.
            Assert.Equal(new[] { "11", "22", "33" }, result.Select(r => r.CompetitorNumber));
        }

        [Fact]
        public void HighPointsCountbackComparesTheBestScoresFirst()
        {
            var a = Entry(1, "11");
            var b = Entry(2, "22");
            var heat1 = new Session { Id = 1, Name = "Heat 1" };
            heat1.ConfirmedResults = new List<ConfirmedResult> { Result(heat1, a, 1, 25, 30.5), Result(heat1, b, 2, 18, 30.0) };
            var heat2 = new Session { Id = 2, Name = "Heat 2" };
            heat2.ConfirmedResults = new List<ConfirmedResult> { Result(heat2, b, 1, 17, 30.0), Result(heat2, a, 2, 10, 30.5) };

            // After equal totals the countback compares best single scores: A has 25 and 10, B has
            // 18 and 17.
            var tiebreaks = new[] { new MergeTiebreak { Tiebreak = new TotalScoreThenCountbackThenBestLapMergeTiebreak(), ApplyTo = MergeTiebreakApplication.Both } };
            // High-low puts the larger total first; A's 25 + 10 and B's 18 + 17 are equal, so the
            // order comes from the tiebreak.
            var result = new PointsHighLowMergeType().CalculateResult(
                    new[] { new MergeSourceSession(heat1, 1, "H1"), new MergeSourceSession(heat2, 2, "H2") },
                    new Merge[0], MergeGrouping.Driver, MergeOptions.Sum, false, tiebreaks, GridOption.None, 0, ec => true, (cls, sub) => "")
                .SelectMany(g => g)
                .OrderBy(r => r.Position)
                .ToList();

            // Both have 35 points; A's best score, 25, beats B's 18.
            Assert.Equal(new[] { "11", "22" }, result.Select(r => r.CompetitorNumber));
        }

        [Fact]
        public void CombinedQualifyingListsACompetitorOnceWithTheBestLapOfTheSessions()
        {
            var q1 = new Session { Id = 1, Status = RaceStatus.ResultConfirmed, SessionType = new Practice() };
            var q2 = new Session { Id = 2, Status = RaceStatus.ResultConfirmed, SessionType = new Practice() };
            var a1 = Entry(1, "11");
            // A second race entry for the same event competitor as a1, so the combined result has
            // to join a1 and a2 into one driver.
            var a2 = new RaceCompetitor { Id = 3, EventCompetitor = a1.EventCompetitor };
            var b1 = Entry(2, "22");
            var b2 = new RaceCompetitor { Id = 4, EventCompetitor = b1.EventCompetitor };
            // The third result has only a transponder and no competitor; the expected result lists
            // just two drivers, so it is left out.
            q1.ConfirmedResults = new List<ConfirmedResult> { Result(q1, a1, 1, 0, 30.4), Result(q1, b1, 2, 0, 30.6), new ConfirmedResult { Session = q1, Transponder = 1234, Position = 3, Starter = true } };
            // B did not start q2 and has no lap there, so B keeps q1's 30.6 while A takes q2's
            // 30.2 over q1's 30.4.
            q2.ConfirmedResults = new List<ConfirmedResult> { Result(q2, a2, 1, 0, 30.2), Result(q2, b2, 2, 0, 0, starter: false) };
            var combined = new Session { SessionType = new CombinedQualifying() };
            combined.AddQualifyingSession(q1);
            combined.AddQualifyingSession(q2);

            // The combined session's own type builds its result from the two qualifying sessions
            // added above.
            var result = combined.SessionType.CalculateCurrentResult(combined, false, null, null, new Dictionary<string, TimeStamp>(), System.TimeSpan.Zero, false);

            Assert.Equal(new[] { "11", "22" }, result.Select(r => r.Competitor.EventCompetitor.Number));
            Assert.Equal(new[] { 30.2, 30.6 }, result.Select(r => r.BestLaptime.TotalSeconds));
        }

        [Fact]
        public void PointsGoToFinishersInOrderAndNonStartersDoNotUseAScoringPlace()
        {
            var scheme = new StandardPointsScheme();
            // First place scores a formula on the grid size rather than a fixed number.
            scheme.SetPoints(1, "[grid] * 2");
            scheme.SetPoints(2, "4");
            scheme.SetPoints(3, "2");
            scheme.SetPointsForNonStarter("1");
            var session = new Session();
            var winner = Result(session, Entry(1, "1"), 1, 0, 30);
            var nonStarter = Result(session, Entry(2, "2"), 2, 0, 0, starter: false);
            var third = Result(session, Entry(3, "3"), 3, 0, 31);

            // The non-starter gets the non-starter point and takes no scoring place, so the result
            // in third takes second place's 4 points rather than third's 2.
            scheme.AssignPoints(new List<ConfirmedResult> { null, winner, nonStarter, third }, PointSchemeType.Heat);

            Assert.Equal(6, winner.TrueHeatPoints); // [grid] is the 3 entries
            Assert.Equal(1, nonStarter.TrueHeatPoints);
            Assert.Equal(4, third.TrueHeatPoints);
        }

        [Fact]
        public void ChampionshipPenaltyCountsInThePositionsWhenWholeRoundsAreDropped()
        {
            // From round 1 on, whole rounds are dropped; the expected order puts 2 first, which
            // holds only if the 5-point penalty takes 1's 10 below 2's 8.
            var championship = new Championship { DropWholeRounds = true, DropScoresFromRound = 1 };
            var penalised = new CompetitorChampScores(new Competitor { Id = 1, Number = "1", RaceClass = Juniors });
            var other = new CompetitorChampScores(new Competitor { Id = 2, Number = "2", RaceClass = Juniors });
            championship.AddCompetitor(penalised.Competitor);
            championship.AddCompetitor(other.Competitor);
            penalised.SetRoundScore(1, 10);
            penalised.Penalty = 5;
            other.SetRoundScore(1, 8);
            var table = new ChampionshipTable { Championship = championship, Scores = new List<CompetitorChampScores> { penalised, other } };

            table.Recalculate(false);

            Assert.Equal(new[] { "2", "1" }, table.Scores.OrderBy(s => s.Position).Select(s => s.Competitor.Number));
        }

        [Fact]
        public void ChampionshipScoreOfAReprocessedSessionTheCompetitorLeftIsNotKept()
        {
            var championship = new Championship { Id = 1 };
            var competitor = new Competitor { Id = 1, Number = "1", RaceClass = Juniors };
            championship.AddCompetitor(competitor);
            var evt = new Event { Id = 3 };
            var final = new Session { Id = 7, Name = "Final", ChampRound = 1 };
            // A stored round-1 score of 10 from the final of event 3, already held before the
            // event is scored again.
            var oldScore = new ChampionshipScore { Id = 50, RoundNumber = 1, Event = evt, Session = final, SessionTypeCode = "F", TrueScore = 10 };
            var table = new ChampionshipTable
            {
                Championship = championship,
                Scores = new List<CompetitorChampScores> { new CompetitorChampScores(competitor, new List<ChampionshipScore> { oldScore }) }
            };

            // The final is scored again without the competitor, who has left it.
            table.AddEventScores(evt, new Dictionary<short, List<Session>> { { 1, new List<Session> { final } } }, new Dictionary<short, List<Merge>>());

            // Scoring the event's round-1 final again leaves no score for the competitor, and the
            // table then holds no entry for them at all.
            Assert.Empty(table.Scores);
        }

        /// <summary>
        /// Competitor 1 wins and takes a two-place penalty among three results where 3 did not
        /// start: with no restriction 1 falls to third, behind the non-starter, while
        /// in-front-of-non-starters stops 1 at second.
        /// </summary>
        [Theory]
        [InlineData(PlacePenaltyMode.NoRestriction, new[] { "2", "3", "1" })]
        [InlineData(PlacePenaltyMode.InFrontOfNonStarters, new[] { "2", "1", "3" })]
        public void PlacePenaltyMovesTheResultDownAsFarAsTheModeAllows(PlacePenaltyMode mode, string[] expectedOrder)
        {
            var race = new Session { SessionType = new Race() };
            var penalised = Entry(1, "1");
            var result = new List<ConfirmedResult>
            {
                null,
                Result(race, penalised, 1, 0, 30),
                Result(race, Entry(2, "2"), 2, 0, 30.5),
                Result(race, Entry(3, "3"), 3, 0, 0, starter: false)
            };

            // Penalties are applied in the order issued; the list keeps null at index 0, ahead of
            // position 1.
            new PositionPenalty { Competitor = penalised, Penalty = 2 }.ApplyPenalty(result, mode, ApplyPenaltiesIn.OrderIssued);

            Assert.Equal(expectedOrder, result.Skip(1).Select(r => r.Number));
            // Positions are renumbered 1 to 3 after the move, whichever mode is used.
            Assert.Equal(new short[] { 1, 2, 3 }, result.Skip(1).Select(r => r.Position));
            // The penalised result keeps its place before the penalty, 1, as OriginalPosition; the
            // null-conditional passes over the null at index 0.
            Assert.Equal((short)1, result.Single(r => r?.RaceCompetitor == penalised).OriginalPosition);
        }

        /// <summary>
        /// Session builder whose qualifying order is handed in by the test instead of calculated,
        /// so BuildQualifications starts from a known order.
        /// </summary>
        private class FixedOrderSessionBuilder : SessionBuilder
        {
            private readonly List<Qualification> _order;

            public FixedOrderSessionBuilder(Session qualifying, List<Qualification> order)
                : base(new[] { qualifying }, new Merge[0], false, 0, false, false, false, false)
            {
                _order = order;
            }

            /// <summary>
            /// Ignores the event and the sessions and returns the stored order, with empty text and
            /// a percentage of 0.
            /// </summary>
            protected override (List<Qualification> qualifications, string qualificationText, double percentage) CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges)
                => (_order, string.Empty, 0);
        }

        [Fact]
        public void GridPenaltyOfADriverNotOnThisGridMovesNobody()
        {
            var heat = new Session();
            var elsewhere = Entry(9, "99");
            // The penalty is for competitor 99, who is not in the qualifying order.
            heat.AddPenalty(new GridPenalty { Competitor = elsewhere, Penalty = 2 });
            // Positions here are 0-based, taken from the Select index.
            var order = new[] { Entry(1, "1"), Entry(2, "2"), Entry(3, "3") }
                .Select((rc, i) => new Qualification(rc.EventCompetitor, (short)i, string.Empty, new string[0], new string[0], false, false, false))
                .ToList();

            var grid = new FixedOrderSessionBuilder(heat, order).BuildQualifications(new Event()).qualifications;

            // Both the order and the positions come back unchanged.
            Assert.Equal(new[] { 1, 2, 3 }, grid.Select(q => q.EventCompetitorId));
            Assert.Equal(new short[] { 0, 1, 2 }, grid.Select(q => q.Position));
        }

        [Fact]
        public void AveragedFinishingPositionsCountASessionWithoutALap()
        {
            var a = Entry(1, "11");
            var b = Entry(2, "22");
            var c = Entry(3, "33");
            var heat1 = new Session { Id = 1, Name = "Heat 1" };
            heat1.ConfirmedResults = new List<ConfirmedResult> { Result(heat1, a, 1, 0, 30.1), Result(heat1, b, 2, 0, 30.5), Result(heat1, c, 3, 0, 31.0) };
            var heat2 = new Session { Id = 2, Name = "Heat 2" };
            heat2.ConfirmedResults = new List<ConfirmedResult> { Result(heat2, b, 1, 0, 30.0), Result(heat2, c, 2, 0, 30.9), Result(heat2, a, 3, 0, 0, starter: false) };

            // Positions are averaged per driver; C averages (3 + 2) / 2 = 2.5 and comes last, and
            // no tiebreaks are passed since no two averages are equal.
            var result = new FinishingPositionMergeType().CalculateResult(
                    new[] { new MergeSourceSession(heat1, 1, "H1"), new MergeSourceSession(heat2, 2, "H2") },
                    new Merge[0], MergeGrouping.Driver, MergeOptions.Average, false, new MergeTiebreak[0], GridOption.None, 0, ec => true, (cls, sub) => "")
                .SelectMany(g => g)
                .OrderBy(r => r.Position)
                .ToList();

            // A did not start heat 2 and was classified 3rd: 1 and 3 average 2, behind B's 1.5.
            Assert.Equal(new[] { "22", "11", "33" }, result.Select(r => r.CompetitorNumber));
            Assert.Equal(new double[] { 1.5, 2, 2.5 }, result.Select(r => r.OverallPosition));
        }

        [Fact]
        public void PointPenaltyPassesOverAnUnmatchedTransponderResult()
        {
            var session = new Session();
            var penalised = Entry(1, "1");
            var result = new List<ConfirmedResult>
            {
                null,
                new ConfirmedResult { Session = session, Transponder = 1234, Position = 1, Starter = true, Finisher = true },
                Result(session, penalised, 2, 0, 30)
            };

            new PointPenalty { Competitor = penalised, Penalty = 2 }.ApplyPenalty(result, PlacePenaltyMode.NoRestriction, ApplyPenaltiesIn.OrderIssued);

            // The adjustment type shows the point penalty reached the penalised result.
            Assert.Equal(AdjustmentType.WithPenalties, result[2].AdjustmentType);
        }

        [Fact]
        public void WhenTheWinnerIsMadeANonStarterTheNextCarLeadsTheRecalculatedResult()
        {
            var race = new Session { SessionType = new Race(), ConfirmedResults = new List<ConfirmedResult>() };
            // The race belongs to an event whose promoter classifies only cars with at least 50%
            // of the leader's laps.
            new Event { Promoter = new Promoter { ClassificationOption = new PercentageLapsClassification { MinPercentage = 50 } } }.AddSession(race);
            // Builds a result as an earlier calculation stored it: the given laps at 30 seconds a
            // lap and the given finisher flag.
            ConfirmedResult Stored(int id, short position, short laps, bool finisher)
            {
                var r = Result(race, Entry(id, id.ToString()), position, 0, 30);
                r.TrueLaps = laps;
                r.TrueRaceTime = TimeStamp.FromSeconds(laps * 30);
                r.Finisher = finisher;
                return r;
            }

            // As classified before: B and C had under half the winner's 10 laps.
            var winner = Stored(1, 1, 10, true);
            race.ConfirmedResults.Add(null);
            race.ConfirmedResults.Add(winner);
            race.ConfirmedResults.Add(Stored(2, 2, 4, false));
            race.ConfirmedResults.Add(Stored(3, 3, 3, false));
            // With the winner overridden to a non-starter, B's 4 laps are the most, so 4 and 3
            // laps both reach half of 4 and B and C become finishers.
            winner.StarterOverride = false;

            race.RecalculateConfirmedResult(false);

            var result = race.ConfirmedResults.Where(r => r != null).OrderBy(r => r.Position).ToList();
            // The overridden winner drops to last place and is no longer a finisher.
            Assert.Equal(new[] { "2", "3", "1" }, result.Select(r => r.Number));
            Assert.Equal(new[] { true, true, false }, result.Select(r => r.Finisher));
        }
    }
}
