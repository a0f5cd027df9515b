/*
 * Tests that penalties on a timed race's winner change the result and that removing them restores
 * it. The shared TimedRace fixture creates a four-competitor race and times it over three laps.
 * Each test adds a penalty to the current winner, checks the result order, then removes the
 * penalty again, so the next test sees the race's original result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// Penalties given to the winner of a timed race as the competitor penalties panel gives them:
    /// the issued result follows the penalty, and taking the penalty off restores it.
    /// </summary>
    public class PenaltyJobTests : IClassFixture<PenaltyJobTests.TimedRace>
    {
        private readonly TimedRace _race;

        public PenaltyJobTests(TimedRace race)
        {
            _race = race;
        }

        /// <summary>
        /// Each case gives a penalty type id, a value and the expected order by number. For
        /// example, adding two seconds puts the winner 0.5 s behind the second-placed driver but
        /// still ahead of the third.
        /// </summary>
        [Theory]
        [InlineData(1, 2f, "12,13,11,14")] // two places
        [InlineData(8, 2f, "12,11,13,14")] // two seconds, 1.5 s clear of second
        [InlineData(3, 2f, "12,13,14,11")] // two laps
        [InlineData(6, 0f, "12,13,14,11")] // exclusion
        [InlineData(9, 0f, "12,13,14,11")] // disqualification
        public async Task PenaltyOnTheWinner_ChangesTheResultUntilItIsRemoved(int penaltyTypeId, float value, string expectedOrder)
        {
            var penaltyType = (await _race.Client.GetPenaltyTypes()).PenaltyTypes.Single(t => t.Id == penaltyTypeId);
            // The winner is read from the stored result, so each case starts from the original
            // order.
            var winner = (await _race.Client.GetSessionResult(_race.SessionId, null, false)).Result.Single(r => r.Position == 1);

            var added = await _race.Client.AddPenalty(_race.SessionId, winner.RaceCompetitorId, penaltyType, value, "Contact at turn 1", false, 0);

            Assert.True(added.Success, added.Error);
            // Result returns race numbers in finishing order.
            Assert.Equal(expectedOrder.Split(','), await _race.Result(_race.SessionId));
            var penalty = Assert.Single((await _race.Client.GetCompetitorPenalties(_race.SessionId, winner.RaceCompetitorId)).Penalties);
            Assert.Equal(penaltyTypeId, penalty.PenaltyType.Id);
            // Removing the penalty must bring back the original 11-12-13-14 order for the other
            // tests that share the fixture.
            Assert.True((await _race.Client.RemovePenalty(_race.SessionId, winner.RaceCompetitorId, penalty.PenaltyId)).Success);
            Assert.Equal(new[] { "11", "12", "13", "14" }, await _race.Result(_race.SessionId));
        }

        [Fact]
        public async Task ReissueAfterAPenaltyThatReorders_ReadsBackIssued()
        {
            // Type 1 is the two-place penalty from the first theory case.
            var penaltyType = (await _race.Client.GetPenaltyTypes()).PenaltyTypes.Single(t => t.Id == 1);
            var winner = (await _race.Client.GetSessionResult(_race.SessionId, null, false)).Result.Single(r => r.Position == 1);
            Assert.True((await _race.Client.AddPenalty(_race.SessionId, winner.RaceCompetitorId, penaltyType, 2f, "Contact at turn 1", false, 0)).Success);

            // Issues the result twice with no change in between. The second issue must not raise
            // the result version.
            Assert.True((await _race.Client.RecalculateResult(_race.SessionId, false)).Success);
            var issued = (await _race.Client.GetSession(_race.SessionId)).Session;
            Assert.True((await _race.Client.RecalculateResult(_race.SessionId, false)).Success);
            var reissued = (await _race.Client.GetSession(_race.SessionId)).Session;
            var penalty = Assert.Single((await _race.Client.GetCompetitorPenalties(_race.SessionId, winner.RaceCompetitorId)).Penalties);
            // Removes the penalty before asserting, so a failed check does not leave the shared
            // race penalised.
            Assert.True((await _race.Client.RemovePenalty(_race.SessionId, winner.RaceCompetitorId, penalty.PenaltyId)).Success);

            Assert.False(issued.HasUnIssuedResultChanges);
            Assert.Equal(issued.CurrentResultVersion, reissued.CurrentResultVersion);
        }

        /// <summary>
        /// A four-competitor race of session type 3 over three laps, timed once after the service
        /// restarts.
        /// </summary>
        public sealed class TimedRace : TimedServiceRun
        {
            public int SessionId { get; private set; }

            protected override async Task Arrange()
            {
                var (eventId, competitorIds) = await CreateEvent("Penalty Cup", 4);
                var race = await Client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = TrackId, SessionTypeId = 3 });
                Assert.True(race.Success, race.Error);
                SessionId = race.NewSessionId;
                Assert.True((await Client.AddCompetitorsToSession(eventId, SessionId, competitorIds)).Success);

                await Restart();
                await Time(eventId, SessionId, 3);
            }
        }
    }
}
