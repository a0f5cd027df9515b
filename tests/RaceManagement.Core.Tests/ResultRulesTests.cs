using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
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
        private static readonly RaceClass Juniors = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors" };

        private static RaceCompetitor Entry(int id, string number)
        {
            var competitor = new Competitor { Id = id, Number = number, Name = "Driver " + number, RaceClass = Juniors };
            return new RaceCompetitor
            {
                Id = id,
                EventCompetitor = new EventCompetitor { Id = id, Competitor = competitor, IsRacing = true }
            };
        }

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

            var tiebreaks = new[] { new MergeTiebreak { Tiebreak = new BestLaptimeMergeTiebreak(), ApplyTo = MergeTiebreakApplication.Both } };
            var result = new PointsLowHighMergeType().CalculateResult(
                    new[] { new MergeSourceSession(heat1, 1, "H1"), new MergeSourceSession(heat2, 2, "H2") },
                    new Merge[0], MergeGrouping.Driver, MergeOptions.Sum, false, tiebreaks, GridOption.None, 0, ec => true, (cls, sub) => "")
                .SelectMany(g => g)
                .OrderBy(r => r.Position)
                .ToList();

            // A and B both have 2 points; B's 30.0 lap beats A's 30.1.
            Assert.Equal(new[] { "22", "11", "33" }, result.Select(r => r.CompetitorNumber));
            Assert.Equal(new double?[] { 2, 2, 6 }, result.Select(r => r.OverallPoints));
            Assert.True(result[0].Tiebreak < result[1].Tiebreak);
        }

        [Fact]
        public void PointsGoToFinishersInOrderAndNonStartersDoNotUseAScoringPlace()
        {
            var scheme = new StandardPointsScheme();
            scheme.SetPoints(1, "[grid] * 2");
            scheme.SetPoints(2, "4");
            scheme.SetPoints(3, "2");
            scheme.SetPointsForNonStarter("1");
            var session = new Session();
            var winner = Result(session, Entry(1, "1"), 1, 0, 30);
            var nonStarter = Result(session, Entry(2, "2"), 2, 0, 0, starter: false);
            var third = Result(session, Entry(3, "3"), 3, 0, 31);

            scheme.AssignPoints(new List<ConfirmedResult> { null, winner, nonStarter, third }, PointSchemeType.Heat);

            Assert.Equal(6, winner.TrueHeatPoints); // [grid] is the 3 entries
            Assert.Equal(1, nonStarter.TrueHeatPoints);
            Assert.Equal(4, third.TrueHeatPoints);
        }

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

            new PositionPenalty { Competitor = penalised, Penalty = 2 }.ApplyPenalty(result, mode, ApplyPenaltiesIn.OrderIssued);

            Assert.Equal(expectedOrder, result.Skip(1).Select(r => r.Number));
            Assert.Equal(new short[] { 1, 2, 3 }, result.Skip(1).Select(r => r.Position));
            Assert.Equal((short)1, result.Single(r => r?.RaceCompetitor == penalised).OriginalPosition);
        }
    }
}
