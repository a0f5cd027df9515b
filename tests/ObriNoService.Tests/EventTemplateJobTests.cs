/*
 * Creates events through each of the client's creation paths against one service run and checks
 * what the service then holds. The paths are a general event from a saved template through
 * GeneralEventImportService, events made straight from template args, an endurance event, a grand
 * prix through GrandPrixEventImportService, and an arrive and drive event that is also started and
 * stopped. The Club fixture adds no data of its own to TimedServiceRun and offers SessionsOf,
 * which lists an event's sessions as type code and name in session order. All the tests share that
 * one fixture, so each creates its own event under its own name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Client.Services.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// The kinds of event the client's new event screen creates: from a saved general template,
    /// arrive and drive, endurance and grand prix, each with the sessions and drivers it asks for.
    /// </summary>
    public class EventTemplateJobTests : IClassFixture<EventTemplateJobTests.Club>
    {
        private readonly Club _club;

        public EventTemplateJobTests(Club club)
        {
            _club = club;
        }

        [Fact]
        public async Task EventFromSavedTemplate_HasItsSessionsAndPlaceholderDrivers()
        {
            var template = new EventTemplateArgs
            {
                TemplateName = "Club Sprint", RaceClassIds = new[] { _club.RaceClassId }, ChampionshipIds = new int[0], TrackId = _club.TrackId,
                KartAssignmentType = KartAssignmentType.Manual, CompetitorGroups = new CompetitorGroupTemplateInfo[0], GenerateGridsForGroups = new GridGenerationOptions[0], Merges = new MergeTemplateInfo[0],
                Sessions = new[]
                {
                    new SessionTemplateInfo { Name = "Practice", SessionTypeId = 1, Duration = "10m", AllCompetitors = true, Sequence = 1 },
                    new SessionTemplateInfo { Name = "Final", SessionTypeId = 7, Duration = "10L", AllCompetitors = true, Sequence = 2, Grid = new SessionTemplateGrid { GridTypeId = 1, TiebreakId = 4, GroupNames = new[] { "Practice" } } }
                }
            };
            // The template is saved with id 0 and then found again by name, so its Id and stored
            // TemplateParameters text feed Initialize just as any stored template would.
            Assert.True((await _club.Client.Templates.SaveEventTemplate(0, "Club Sprint", EventType.General, 1, "", template)).Success);
            var saved = (await _club.Client.Templates.GetEventTemplates(true)).Templates.Single(t => t.Name == "Club Sprint");
            var service = new GeneralEventImportService(_club.Client, NullLogger.Instance);
            // Initialize turns the stored parameters into settings whose Template, Booking and
            // class settings are passed on; the class settings are copied field by field into new
            // ClassSetting objects.
            var settings = await service.Initialize(null, null, DateTime.Today, saved.Id, saved.Name, saved.TemplateParameters);

            // The 4 matches the four placeholder drivers asserted below.
            var (success, eventId, error) = await service.CreateEvent(settings.Template, settings.Booking, "Sprint Day", _club.TrackId, false, null, 4,
                settings.ClassSettings.Select(c => new ClassSetting(c.Id) { RaceClassId = c.RaceClassId, ChampionshipId = c.ChampionshipId }), new CompetitorGroupTemplateInfo[0]);

            Assert.True(success, error);
            // SessionsOf joins type code and name, so the template's session types 1 and 7 are
            // expected as "PR Practice" and "F Final".
            Assert.Equal(new[] { "PR Practice", "F Final" }, await _club.SessionsOf(eventId));
            var drivers = (await _club.Client.GetEventCompetitors(eventId, null, null, null)).Competitors;
            // Names are trimmed and sorted because the order they come back in is not asserted;
            // string sorting suits fewer than ten drivers only, since "Driver 10" sorts before
            // "Driver 2".
            Assert.Equal(new[] { "Driver 1", "Driver 2", "Driver 3", "Driver 4" }, drivers.Select(d => d.Name.Trim()).OrderBy(n => n));
        }

        [Fact]
        public async Task EventFromTemplateWithNoClass_IsCreatedWithoutPlaceholderDrivers()
        {
            // NumberOfCompetitors is 4, but with no race class the event is expected to have no
            // competitors at all.
            var created = await _club.Client.CreateEvent("Open Day", new EventTemplateArgs
            {
                TemplateName = "New event", RaceClassIds = new int[0], ChampionshipIds = new int[0], TrackId = _club.TrackId, EventDate = DateTime.Today, StartTime = DateTime.Today.AddHours(9),
                KartAssignmentType = KartAssignmentType.Manual, CompetitorGroups = new CompetitorGroupTemplateInfo[0], GenerateGridsForGroups = new GridGenerationOptions[0], Merges = new MergeTemplateInfo[0],
                Sessions = new SessionTemplateInfo[0], NumberOfCompetitors = 4
            });

            Assert.True(created.Success, created.Error);
            Assert.Empty((await _club.Client.GetEventCompetitors(created.NewEventId, null, null, null)).Competitors);
        }

        [Fact]
        public async Task TemplateSessionOnTheNextDay_StartsAtTheEventStartTimeThatDay()
        {
            // The event starts at 09:00 today; the second session has StartDayOffset 1 and no time
            // of its own, so it is expected at 09:00 tomorrow, start.AddDays(1).
            var start = DateTime.Today.AddHours(9);
            var created = await _club.Client.CreateEvent("Two Day Meeting", new EventTemplateArgs
            {
                TemplateName = "Two days", RaceClassIds = new int[0], ChampionshipIds = new int[0], TrackId = _club.TrackId, EventDate = DateTime.Today, StartTime = start,
                KartAssignmentType = KartAssignmentType.Manual, CompetitorGroups = new CompetitorGroupTemplateInfo[0], GenerateGridsForGroups = new GridGenerationOptions[0], Merges = new MergeTemplateInfo[0],
                Sessions = new[]
                {
                    new SessionTemplateInfo { Name = "Practice", SessionTypeId = 1, Duration = "10m", AllCompetitors = true, Sequence = 1 },
                    new SessionTemplateInfo { Name = "Sunday Practice", SessionTypeId = 1, Duration = "10m", AllCompetitors = true, Sequence = 2, StartDayOffset = 1 }
                }
            });

            Assert.True(created.Success, created.Error);
            // Sorting by session number lines the start times up with the template's sequence.
            var sessions = (await _club.Client.GetEventSessionList(created.NewEventId)).Sessions.OrderBy(s => s.Number);
            Assert.Equal(new DateTime?[] { start, start.AddDays(1) }, sessions.Select(s => s.ScheduledStartTime));
        }

        [Fact]
        public async Task EnduranceEvent_HasPracticeQualifyingAndRaceForItsDrivers()
        {
            // Three session settings are passed (10m, 10m and 60m); the event is expected to hold
            // practice, qualifying and race sessions, in that order, and six competitors.
            var created = await _club.Client.CreateEndurance(_club.TrackId, _club.RaceClassId, "Enduro", KartAssignmentType.Manual, false, DateTime.Now, null,
                new SessionSettingsInfo { Duration = "10m" }, new SessionSettingsInfo { Duration = "10m" }, new SessionSettingsInfo { Duration = "60m" }, 1, 6, 6, null, null);

            Assert.True(created.Success, created.Error);
            Assert.Equal(new[] { "PR Practice", "Q Qualifying", "R Race" }, await _club.SessionsOf(created.NewEventId));
            Assert.Equal(6, (await _club.Client.GetEventCompetitors(created.NewEventId, null, null, null)).Competitors.Length);
        }

        [Fact]
        public async Task GrandPrix_GridsItsDriversIntoHeatsBeforeTheFinal()
        {
            // 12 drivers with 2 heats each and at most 6 per heat give 12 × 2 / 6 = 4 heats,
            // followed by one final of up to 12.
            var (success, eventId, error) = await new GrandPrixEventImportService(_club.Client).CreateEvent(new GrandPrixEventCoreSettings
            {
                EventName = "Grand Prix", EventDate = DateTime.Today, EventStartTime = TimeSpan.FromHours(9), NumberOfDrivers = 12, SelectedTrackId = _club.TrackId,
                SelectedClassId = _club.RaceClassId, SelectedChampionshipId = -1, SelectedHeatPointsId = _club.PointSchemeId, SelectedKartAssignment = KartAssignmentType.Manual,
                HeatsPerDriver = 2, MaxPerHeat = 6, HeatDuration = Duration("5L"), NumberOfFinals = 1, MaxPerFinal = 12, FinalDuration = Duration("10L"),
                FinalGridCalculationType = GrandPrixGridCalculationType.TotalPoints
            });

            Assert.True(success, error);
            var sessions = (await _club.Client.GetEventSessionList(eventId)).Sessions;
            var heats = sessions.Where(s => s.SessionTypeCode == "H").ToList();
            Assert.Equal(4, heats.Count);
            // The competitors of all heats are fetched together and flattened; each event
            // competitor must appear in exactly two heats, and twelve distinct competitors must
            // appear in all.
            var heatDrivers = (await Task.WhenAll(heats.Select(h => _club.Client.GetSessionCompetitors(h.Id)))).SelectMany(h => h.SessionCompetitors).ToList();
            Assert.All(heatDrivers.GroupBy(d => d.EventCompetitorId), d => Assert.Equal(2, d.Count()));
            Assert.Equal(12, heatDrivers.Select(d => d.EventCompetitorId).Distinct().Count());
            // Sessions are told apart by type code: H for the heats, F for the final.
            Assert.Single(sessions, s => s.SessionTypeCode == "F");
        }

        [Fact]
        public async Task ArriveAndDrive_CreatesTheEventAndStartsItsFirstSession()
        {
            var start = DateTime.Today.AddHours(10);

            // The start is requested before creation is checked, so a failed creation shows up
            // first at the created.Success assert below.
            var created = await _club.Client.CreateArriveAndDrive(_club.TrackId, _club.RaceClassId, KartAssignmentType.FirstLoopPassing, start, true, "10m",
                TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(10), false, false);
            // The club saved its loop without restarting the service; the start takes its time from that loop.
            var started = await _club.Client.StartArriveAndDrive(created.NewEventId);

            Assert.True(created.Success, created.Error);
            var found = await _club.Client.FindEvent(created.NewEventId);
            Assert.True(found.Success, found.Error);
            // The expected name begins with the start date in dd-MMM-yyyy form; interpolation
            // formats it with the current culture's month names.
            Assert.Equal($"{start:dd-MMM-yyyy} Arrive and Drive @ 10:00", found.Event.Name);
            Assert.True(started.Success, started.Error);
            var session = Assert.Single((await _club.Client.GetEventSessionList(created.NewEventId)).Sessions);
            Assert.Equal("Running", session.State);
            Assert.Equal("10m", session.Duration);
            // A running session leaves the event started but not complete.
            Assert.False((await _club.Client.FindEvent(created.NewEventId)).Event.IsComplete);
            // FindEvents over the day, from start.Date to the next midnight, must report the same
            // not-complete state as FindEvent.
            Assert.False((await _club.Client.FindEvents(start.Date, start.Date.AddDays(1))).Events.Single(e => e.EventId == created.NewEventId).IsComplete);
            // Stopping ends the session this test started, since the other tests in this class
            // share the Club fixture and its service.
            Assert.True((await _club.Client.StopArriveAndDrive(created.NewEventId)).Success);
        }

        private static SessionDuration Duration(string text)
        {
            // The bool returned by TryParse is not checked; the out value is returned as TryParse
            // left it.
            SessionDuration.TryParse(text, out var duration);
            return duration;
        }

        public sealed class Club : TimedServiceRun
        {
            protected override Task Arrange()
            {
                // Nothing is arranged beyond TimedServiceRun's own setup; the tests use its
                // Client, TrackId, RaceClassId and PointSchemeId.
                return Task.CompletedTask;
            }

            public async Task<string[]> SessionsOf(int eventId)
            {
                // Each session becomes its type code and name joined by a space, in session number
                // order, for example "PR Practice".
                return (await Client.GetEventSessionList(eventId)).Sessions.OrderBy(s => s.Number).Select(s => s.SessionTypeCode + " " + s.Name).ToArray();
            }
        }
    }
}
