/*
 * Drives two session flyouts against the client from the shared service fixture. The first test
 * builds a track, a three-place point scheme, two race classes in one class group, an event and a
 * session two days after the event. It then fills in the edit panel, saves, and checks every saved
 * value in one string comparison. The second test sets rain at 12 degrees through the real client
 * and opens the weather panel on a proxy whose GetSessionWeather fails. It waits past the panel's
 * save delay and checks that the service's weather has not changed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The edit session panel of a session in a two-group event: the user sets its points, group
    /// and grid type and presses save, and the service's session carries them. The session lies
    /// on a day after the event's date and keeps that day. The session's weather panel keeps the
    /// service's weather when loading it fails.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class EditSessionJobTests
    {
        private readonly ITimingServiceClient _client;

        public EditSessionJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task EditedSession_IsSavedWithItsPointsGroupAndGridType()
        {
            var track = await _client.AddTrack("EDS", "Edit Circuit", 800, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var scheme = await _client.AddPointScheme("Edit points", PointSchemeTypeInfo.Standard, false, false, "0", "0", "0", new[] { "10", "8", "6" });
            var junior = await _client.AddRaceClass("EJR", "Edit Junior", new SubClassInfo[0], false, false, true, true, TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000");
            var senior = await _client.AddRaceClass("ESR", "Edit Senior", new SubClassInfo[0], false, false, true, true, TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000");
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Two Group Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9),
                new[] { new ClassGroupInfo { Name = "All", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { junior, senior }.Select(c => new RaceClassSelectionDto { RaceClassId = c.RaceClassId }).ToArray() } });
            Assert.True(created.Success, created.Error);
            // Scheduled two days after the event's 09:00 start; the final assertion checks that
            // the save keeps this start time.
            var session = await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Today.AddDays(2).AddHours(10), Duration = "10m", TrackId = track.TrackId, SessionTypeId = 1 });
            Assert.True(session.Success, session.Error);
            var panel = new EditSessionFlyoutViewModel(_client);

            // Show is called without await, so the test waits for the kart-assignment setting
            // before touching the panel's lists.
            panel.Show(created.NewEventId, session.NewSessionId);
            await TimingServiceCollection.Until(() => panel.SelectedSyncKartAssignmentsWithSession != null, "the session's settings, the last it shows");
            panel.SelectedPointSchemes.Add(panel.PointSchemes.Single(p => p.PointSchemeId == scheme.PointSchemeId));
            // The group entry for the senior class; its Id is the one the saved session must list.
            var group = panel.Groups.Single(g => g.RaceClass.RaceClassId == senior.RaceClassId);
            panel.SelectedGroups.Add(group);
            panel.SelectedGridType = panel.GridTypes.Single(t => t.GridTypeId == 1);
            await panel.SaveChanges();

            Assert.Null(panel.ErrorMessage);
            Assert.False(panel.IsOpen);
            var saved = (await _client.GetSession(session.NewSessionId)).Session;
            // All four values are compared in one string of the form "<scheme id> <group id> 1
            // <start time>". The joins add commas if either list holds more than one id, so both
            // lists must hold exactly the one id the test picked.
            Assert.Equal($"{scheme.PointSchemeId} {group.Id} 1 {DateTime.Today.AddDays(2).AddHours(10)}", $"{string.Join(",", saved.PointsSchemeIds)} {string.Join(",", saved.Groups.Select(g => g.Id))} {saved.GridType?.GridTypeId} {saved.ScheduledStartTime}");
        }

        [Fact]
        public async Task WeatherThatFailsToLoad_IsNotOverwrittenWithTheDefaults()
        {
            var track = await _client.AddTrack("EDW", "Weather Circuit", 800, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Wet Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9), new ClassGroupInfo[0]);
            var session = await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Today.AddHours(10), Duration = "10m", TrackId = track.TrackId, SessionTypeId = 1 });
            Assert.True((await _client.SetSessionWeather(session.NewSessionId, new WeatherStatusInfo { Weather = Weather.Rain, AirTemp = 12 })).Success);
            // DispatchProxy.Create builds an ITimingServiceClient whose calls go to CallThrows.
            // Client and Call are set on the proxy through its CallThrows type, giving it the real
            // client and the name of the method that is to fail.
            var client = DispatchProxy.Create<ITimingServiceClient, CallThrows>();
            ((CallThrows)(object)client).Client = _client;
            ((CallThrows)(object)client).Call = nameof(ITimingServiceClient.GetSessionWeather);

            // The panel is shown through the proxy, so only its weather read fails.
            await new SetWeatherFlyoutViewModel(client).Show(session.NewSessionId);
            // The panel saves half a second after a change.
            await Task.Delay(1500);

            // The weather is read back through the real client, not the proxy.
            var weather = (await _client.GetSessionWeather(session.NewSessionId)).Weather;
            Assert.Equal((Weather.Rain, 12), (weather.Weather, weather.AirTemp));
        }
    }
}
