/*
 * Walks the create-event panel end to end against the shared timing service. It adds a track and a
 * kart class and opens the panel with the endurance template. It fills in the template and creates
 * the event, then checks through the client that the event, its two sessions and its five
 * competitors exist.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Model;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.Templates;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// Creating an event from the events page: the create event panel shows the endurance
    /// template, the user fills it in and presses create, and the panel opens the new event.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class CreateEventJobTests
    {
        private readonly ITimingServiceClient _client;

        public CreateEventJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task EnduranceEvent_IsCreatedWithItsSessionsAndOpened()
        {
            var track = await _client.AddTrack("END", "Endurance Circuit", 1300, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var kartType = await _client.AddRaceClass("E4", "Endurance Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            // If either add fails, the service's error texts become the failure message.
            Assert.True(track.Success && kartType.Success, track.Error + kartType.Error);
            var messenger = new ReactiveMessenger();
            var opened = new TaskCompletionSource<OpenEvent>();
            // This is registered before the panel exists, so the OpenEvent message cannot be sent
            // before anyone listens.
            using var openEvent = messenger.Register<OpenEvent>().Subscribe(m => opened.TrySetResult(m));
            var panel = new CreateEventFlyoutViewModel(messenger);
            var template = new EnduranceTemplateViewModel(_client);

            await panel.Show(template, null, DateTime.Today, null, 0, "Endurance", null, null);
            template.EventName = "Desktop Enduro";
            template.SelectedTrack = template.Tracks.Single(t => t.TrackId == track.TrackId);
            template.SelectedKartType = template.KartTypes.Single(c => c.RaceClassId == kartType.RaceClassId);
            template.Practice = true;
            template.NumberOfCompetitors = 5;
            Assert.True(panel.CanCreateSessions);
            await panel.CreateSessions();

            Assert.Null(panel.ErrorMessage);
            // A clean run leaves no error and closes the panel, and the event id comes from the
            // OpenEvent message, which is awaited for at most ten seconds.
            Assert.False(panel.IsOpen);
            var eventId = (await opened.Task.WaitAsync(TimeSpan.FromSeconds(10))).EventId;
            var found = await _client.FindEvent(eventId);
            Assert.True(found.Success, found.Error);
            Assert.Equal("Desktop Enduro", found.Event.Name);
            var sessions = (await _client.GetEventSessionList(eventId)).Sessions.OrderBy(s => s.Number);
            // Sorted by session number, practice comes first because Practice was set, then the
            // race, each shown as type code and name.
            Assert.Equal(new[] { "PR Practice", "R Race" }, sessions.Select(s => s.SessionTypeCode + " " + s.Name));
            Assert.Equal(5, (await _client.GetEventCompetitors(eventId, null)).Competitors.Length);
        }
    }
}
