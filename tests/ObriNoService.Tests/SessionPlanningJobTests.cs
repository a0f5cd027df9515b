using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// Jobs that plan an event before it is timed: entering drivers on a grid in two goes, a break
    /// over a session's start, and archiving one track's lap records.
    /// </summary>
    public class SessionPlanningJobTests : IClassFixture<SessionPlanningJobTests.Club>
    {
        private readonly Club _club;

        public SessionPlanningJobTests(Club club)
        {
            _club = club;
        }

        [Fact]
        public async Task DriversAddedToAGriddedSession_TakeTheSlotsAfterIt_SoAMoveKeepsTheOrder()
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Grid Cup", 4);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            Assert.True((await client.AddCompetitorsToSession(eventId, session.NewSessionId, drivers.Take(2).ToArray())).Success);
            Assert.True((await client.AddCompetitorsToSession(eventId, session.NewSessionId, drivers.Skip(2).ToArray())).Success);

            // Moving the last driver in front of the one before him swaps just the two of them.
            var grid = (await client.GetSessionCompetitors(session.NewSessionId)).SessionCompetitors.OrderBy(c => c.GridPosition).ToList();
            Assert.True((await client.UpdateGridPosition(session.NewSessionId, grid[3].RaceCompetitorId, grid[2].RaceCompetitorId, InsertPositionInfo.Before)).Success);

            Assert.Equal(new[] { "11", "12", "14", "13" }, await _club.Grid(session.NewSessionId));
        }

        [Fact]
        public async Task BreakFromASessionsStart_PushesTheSessionToItsEnd()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Break Cup", 0);
            var noon = new DateTime(2030, 6, 1, 12, 0, 0);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = noon, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            Assert.True((await client.AddBreak(eventId, "Lunch", noon, noon.AddMinutes(30))).Success);

            Assert.Equal(noon.AddMinutes(30), (await client.GetSession(session.NewSessionId)).Session.ScheduledStartTime);
        }

        [Fact]
        public async Task ArchivingATracksRecords_KeepsTheClasssRecordsOnOtherTracks()
        {
            var client = _club.Client;
            var otherTrack = (await client.AddTrack("OTR", "Other Circuit", 800, "Standard", false, false, null, null, new TrackFlagPointInfo[0])).TrackId;
            var set = new DateTime(2020, 5, 1);
            Assert.True((await client.AddTrackRecord(_club.TrackId, _club.RaceClassId, null, set, TimeStamp.FromSeconds(31), "Ann Able")).Success);
            Assert.True((await client.AddTrackRecord(otherTrack, _club.RaceClassId, null, set, TimeStamp.FromSeconds(29), "Bob Baker")).Success);

            Assert.True((await client.ArchiveTrackRecords(_club.TrackId, _club.RaceClassId, null, false, new DateTime(2021, 1, 1))).Success);

            Assert.Empty((await client.GetTrackRecords(_club.TrackId)).Records);
            Assert.Equal("Bob Baker", Assert.Single((await client.GetTrackRecords(otherTrack)).Records).CompetitorName);
        }

        [Fact]
        public async Task MergeOfADeletedOnlySession_IsStillListed()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Merge Cup", 0);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Heat", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 4 });
            var tiebreak = (await client.GetMergeTiebreaks()).MergeTiebreaks.First();
            Assert.True((await client.AddMerge(eventId, new UpdateMergeParams { MergeName = "Heats result", EventId = eventId, MergeTypeId = 4, MergeTiebreakId = tiebreak.MergeTiebreakId, QualifyingSessionIds = new[] { session.NewSessionId } })).Success);

            Assert.True((await client.DeleteSession(eventId, session.NewSessionId)).Success);

            var list = await client.GetEventSessionList(eventId);
            Assert.True(list.Success, list.Error);
            Assert.Equal("Heats result", Assert.Single(list.Sessions).Name);
        }

        public sealed class Club : TimedServiceRun
        {
            protected override Task Arrange() => Task.CompletedTask;

            public Task<(int EventId, int[] EventCompetitorIds)> NewEvent(string name, int drivers) => CreateEvent(name, drivers);
        }
    }
}
