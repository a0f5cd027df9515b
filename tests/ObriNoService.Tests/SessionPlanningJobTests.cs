/*
 * Tests planning commands on a Club fixture whose Arrange does nothing, so each test builds its
 * own event through NewEvent and nothing is timed. An event made with n drivers numbers them from
 * 11 upward, which is what the grid assertions rely on: 11 to 14 for four drivers. Grid order is
 * read through the fixture's Grid helper or by sorting on GridPosition. The notification tests
 * subscribe to SessionGridChanged before making the change and wait at most 10 s for a matching
 * message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// Jobs that plan an event before it is timed: entering drivers on a grid in two goes, a break
    /// over a session's start, and archiving one track's lap records.
    /// </summary>
    public class SessionPlanningJobTests : IClassFixture<SessionPlanningJobTests.Club>
    {
        /// <summary>
        /// One Club for the class; tests share its client and track, but each makes its own event.
        /// </summary>
        private readonly Club _club;

        public SessionPlanningJobTests(Club club)
        {
            _club = club;
        }

        /// <summary>
        /// The four drivers go in as two batches of two: 11 and 12 first, then 13 and 14.
        /// </summary>
        [Fact]
        public async Task DriversAddedToAGriddedSession_TakeTheSlotsAfterIt_SoAMoveKeepsTheOrder()
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Grid Cup", 4);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            Assert.True((await client.AddCompetitorsToSession(eventId, session.NewSessionId, drivers.Take(2).ToArray())).Success);
            // The second batch must take slots three and four, after the first batch, rather than
            // reuse slots already taken.
            Assert.True((await client.AddCompetitorsToSession(eventId, session.NewSessionId, drivers.Skip(2).ToArray())).Success);

            // Moving the last driver in front of the one before him swaps just the two of them.
            var grid = (await client.GetSessionCompetitors(session.NewSessionId)).SessionCompetitors.OrderBy(c => c.GridPosition).ToList();
            // grid[3] is 14 and grid[2] is 13, so 11, 12, 13, 14 becomes 11, 12, 14, 13.
            Assert.True((await client.UpdateGridPosition(session.NewSessionId, grid[3].RaceCompetitorId, grid[2].RaceCompetitorId, InsertPositionInfo.Before)).Success);

            Assert.Equal(new[] { "11", "12", "14", "13" }, await _club.Grid(session.NewSessionId));
        }

        /// <summary>
        /// Moves 11 from the front relative to 13. With 11 taken out the grid is 12, 13, 14; Before
        /// puts 11 ahead of 13 (12, 11, 13, 14) and After puts it behind 13 (12, 13, 11, 14).
        /// </summary>
        [Theory]
        [InlineData(InsertPositionInfo.Before, new[] { "12", "11", "13", "14" })]
        [InlineData(InsertPositionInfo.After, new[] { "12", "13", "11", "14" })]
        public async Task DriverMovedBackOnTheGrid_LandsNextToTheTarget(InsertPositionInfo insertPosition, string[] expected)
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Back Cup", 4);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });
            Assert.True((await client.AddCompetitorsToSession(eventId, session.NewSessionId, drivers)).Success);

            var grid = (await client.GetSessionCompetitors(session.NewSessionId)).SessionCompetitors.OrderBy(c => c.GridPosition).ToList();
            Assert.True((await client.UpdateGridPosition(session.NewSessionId, grid[0].RaceCompetitorId, grid[2].RaceCompetitorId, insertPosition)).Success);

            Assert.Equal(expected, await _club.Grid(session.NewSessionId));
        }

        [Fact]
        public async Task DriverMovedIntoAGroup_IsSentOnTheGridOfThatGroupsSession()
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Group Cup", 2);
            // Creates Group B for class SNR; its id is then read back by short code.
            Assert.True((await client.UpdateCompetitorGroups(eventId, new[] { new CompetitorGroupInfo { Name = "Group B", ShortCode = "B", RaceClass = new RaceClassInfo { Code = "SNR" } } }, _club.RaceClassId)).Success);
            var groupB = (await client.GetCompetitorGroups(eventId)).CompetitorGroups.Single(g => g.ShortCode == "B").Id;
            // The session takes only Group B and has ExpectAllInGroups set.
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Group B Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7, GroupIds = new[] { groupB }, ExpectAllInGroups = true });
            var grid = new TaskCompletionSource<SessionGridChanged>();
            using var subscription = client.SessionGridChanged.Subscribe(n =>
            {
                // Skips messages for other sessions and empty grids, so only the grid that gains a
                // driver completes the wait.
                if (n.SessionId == session.NewSessionId && n.SessionCompetitors.Any())
                {
                    grid.TrySetResult(n);
                }
            });

            // Moving driver 11 into Group B is the only change made; no driver is added to the
            // session directly.
            Assert.True((await client.UpdateCompetitor(eventId, drivers[0], null, groupId: groupB)).Success);

            // The group session's grid holds just driver 11.
            Assert.Equal("11", Assert.Single((await grid.Task.WaitAsync(TimeSpan.FromSeconds(10))).SessionCompetitors).Number);
        }

        [Fact]
        public async Task GridSyncedFromAnotherSession_IsSentOnTheSyncedSessionsGrid()
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Sync Cup", 2);
            var heat = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Heat", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });
            // The final is synced to the heat's grid before any driver is entered.
            var final = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7, SyncGridsWithSessionId = heat.NewSessionId });
            var grid = new TaskCompletionSource<SessionGridChanged>();
            using var subscription = client.SessionGridChanged.Subscribe(n =>
            {
                // Waits for the final's grid with both drivers, ignoring partial grids and other
                // sessions.
                if (n.SessionId == final.NewSessionId && n.SessionCompetitors.Length == 2)
                {
                    grid.TrySetResult(n);
                }
            });

            Assert.True((await client.AddCompetitorsToSession(eventId, heat.NewSessionId, drivers)).Success);

            // Sorted by number, so only who is on the grid is checked, not their order.
            Assert.Equal(new[] { "11", "12" }, (await grid.Task.WaitAsync(TimeSpan.FromSeconds(10))).SessionCompetitors.Select(c => c.Number).OrderBy(n => n));
        }

        [Fact]
        public async Task BreakFromASessionsStart_PushesTheSessionToItsEnd()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Break Cup", 0);
            // A fixed noon start, so the break times can be stated exactly.
            var noon = new DateTime(2030, 6, 1, 12, 0, 0);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = noon, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            // The break runs from noon to 12:30 and begins exactly at the session's start.
            Assert.True((await client.AddBreak(eventId, "Lunch", noon, noon.AddMinutes(30))).Success);

            // The session moves to 12:30, where the break ends.
            Assert.Equal(noon.AddMinutes(30), (await client.GetSession(session.NewSessionId)).Session.ScheduledStartTime);
        }

        [Fact]
        public async Task MovingATwoDayEvent_KeepsItsSecondDaySessionOnTheSecondDay()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Two Day Cup", 0);
            var evt = (await client.FindEvent(eventId)).Event;
            // 10:00 on the day after the event date.
            var dayTwo = evt.EventDate.Date.AddDays(1).AddHours(10);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = dayTwo, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            // Every field is passed back as read, except the start and end dates (moved to 7 and 8
            // days after the old event date), an empty officials list and two nulls.
            var updated = await client.UpdateEvent(eventId, evt.Name, evt.EventDate.AddDays(7), evt.EventDate.AddDays(8), evt.PromoterId, evt.TrackId, evt.IsTeamEvent, evt.PublishLiveResults,
                evt.ResultsEventCode, evt.KartAssignmentType, evt.RetainKartAcrossSessions, evt.UseTransponderMap, new EventOfficialInfo[0], null, null, evt.ShowInWebsiteEventList,
                evt.CompetitorType, evt.PrimaryTimingSource, evt.NumberDisplayMode, evt.UkartEventId, evt.PublishScheduledStartTimes, evt.QualifyingSessionPercentageThreshold,
                evt.PublishNotifications, evt.PublishSessionRunningTime);

            Assert.True(updated.Success, updated.Error);
            // The session moves by the same 7 days, so it stays on day two at 10:00.
            Assert.Equal(dayTwo.AddDays(7), (await client.GetSession(session.NewSessionId)).Session.ScheduledStartTime);
        }

        [Fact]
        public async Task ArchivingATracksRecords_KeepsTheClassRecordsOnOtherTracks()
        {
            var client = _club.Client;
            var otherTrack = (await client.AddTrack("OTR", "Other Circuit", 800, "Standard", false, false, null, null, new TrackFlagPointInfo[0])).TrackId;
            // Both records share one set date, earlier than the date later given to
            // ArchiveTrackRecords.
            var set = new DateTime(2020, 5, 1);
            Assert.True((await client.AddTrackRecord(_club.TrackId, _club.RaceClassId, null, set, TimeStamp.FromSeconds(31), "Ann Able")).Success);
            Assert.True((await client.AddTrackRecord(otherTrack, _club.RaceClassId, null, set, TimeStamp.FromSeconds(29), "Bob Baker")).Success);

            // Archives records only for the fixture's track and class.
            Assert.True((await client.ArchiveTrackRecords(_club.TrackId, _club.RaceClassId, null, false, new DateTime(2021, 1, 1))).Success);

            // The fixture's track has no current record left, while the other track keeps its
            // single record.
            Assert.Empty((await client.GetTrackRecords(_club.TrackId)).Records);
            Assert.Equal("Bob Baker", Assert.Single((await client.GetTrackRecords(otherTrack)).Records).CompetitorName);
        }

        [Fact]
        public async Task MergeOfADeletedOnlySession_IsStillListed()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Merge Cup", 0);
            // A type 4 heat that is the merge's only qualifying session.
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Heat", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 4 });
            var tiebreak = (await client.GetMergeTiebreaks()).MergeTiebreaks.First();
            Assert.True((await client.AddMerge(eventId, new UpdateMergeParams { MergeName = "Heats result", EventId = eventId, MergeTypeId = 4, MergeTiebreakId = tiebreak.MergeTiebreakId, QualifyingSessionIds = new[] { session.NewSessionId } })).Success);

            // Deletes that only qualifying session.
            Assert.True((await client.DeleteSession(eventId, session.NewSessionId)).Success);

            var list = await client.GetEventSessionList(eventId);
            Assert.True(list.Success, list.Error);
            // The list keeps just the merge, which stays listed without its session.
            Assert.Equal("Heats result", Assert.Single(list.Sessions).Name);
        }

        [Fact]
        public async Task DriversCopiedIntoAnEmptySession_TakeItsFirstGridSlots()
        {
            var client = _club.Client;
            var (eventId, drivers) = await _club.NewEvent("Copy Cup", 2);
            // Practice is type 1 and the race is type 7; both start empty.
            var practice = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Practice", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 1 });
            var race = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });
            Assert.True((await client.AddCompetitorsToSession(eventId, practice.NewSessionId, drivers)).Success);

            // The race has no drivers before the copy, so the copied drivers take its first slots.
            Assert.True((await client.CopyCompetitorsFromSession(eventId, practice.NewSessionId, race.NewSessionId)).Success);

            // Grid positions count from 0.
            Assert.Equal(new[] { 0, 1 }, (await client.GetSessionResult(race.NewSessionId, null, false)).Result.Select(c => (int)c.GridPosition).OrderBy(p => p));
        }

        [Fact]
        public async Task MergeGivenAnotherEventsMerge_IsListedInThatEventToo()
        {
            var client = _club.Client;
            // One tiebreak serves both merges.
            var tiebreak = (await client.GetMergeTiebreaks()).MergeTiebreaks.First();
            var (roundOne, _) = await _club.NewEvent("Round One", 0);
            var heat = await client.AddSession(roundOne, new UpdateSessionParams { SessionName = "Heat", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 4 });
            var roundOneResult = await client.AddMerge(roundOne, new UpdateMergeParams { MergeName = "Round one result", EventId = roundOne, MergeTypeId = 4, MergeTiebreakId = tiebreak.MergeTiebreakId, QualifyingSessionIds = new[] { heat.NewSessionId } });
            var (roundTwo, _) = await _club.NewEvent("Round Two", 0);
            var final = await client.AddSession(roundTwo, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 4 });
            var standings = new UpdateMergeParams { MergeName = "Standings", EventId = roundTwo, MergeTypeId = 4, MergeTiebreakId = tiebreak.MergeTiebreakId, QualifyingSessionIds = new[] { final.NewSessionId } };
            var merge = await client.AddMerge(roundTwo, standings);

            // The same params object, now also naming round one's merge as a qualifying merge, is
            // used to update Standings.
            standings.QualifyingMergeIds = new[] { roundOneResult.NewMergeId };
            Assert.True((await client.UpdateMerge(merge.NewMergeId, standings)).Success);

            // Round one's session list now includes Standings from the other event.
            Assert.Contains((await client.GetEventSessionList(roundOne)).Sessions, s => s.Name == "Standings");
        }

        [Fact]
        public async Task ManualPassingInAStoredSessionWithNoLaps_IsRecordedAsItsFirstLap()
        {
            var client = _club.Client;
            var (eventId, _) = await _club.NewEvent("Manual Cup", 0);
            var session = await client.AddSession(eventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = _club.TrackId, SessionTypeId = 7 });

            // Added with a null second argument and a raw timestamp to a session that has no laps
            // yet.
            var added = await client.AddManualPassing(session.NewSessionId, null, new RawTimeStamp(1700000000000L));

            Assert.True(added.Success, added.Error);
            // The new passing id appears among the session's competitor laps.
            Assert.Contains((await client.GetLaps(session.NewSessionId)).Laps.SelectMany(l => l.CompetitorLaps), c => c.LapPassingId == added.NewPassingId);
        }

        /// <summary>
        /// A TimedServiceRun with nothing to arrange; NewEvent makes CreateEvent callable from the
        /// tests.
        /// </summary>
        public sealed class Club : TimedServiceRun
        {
            protected override Task Arrange() => Task.CompletedTask;

            public Task<(int EventId, int[] EventCompetitorIds)> NewEvent(string name, int drivers) => CreateEvent(name, drivers);
        }
    }
}
