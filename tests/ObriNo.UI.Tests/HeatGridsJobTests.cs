/*
 * Drives the random heat grid settings screen against the shared in-process timing service. Each
 * test builds its own event with four drivers in one class, initialises the screen for that
 * event's heat groups, enters settings and regenerates a preview, then checks what the screen
 * reports. One test makes the load fail by re-initialising with an event id the service lacks. The
 * other routes the screen's calls through a DispatchProxy that is pointed, one method at a time,
 * at the save and the draw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.GridWizard;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The random heat grid screen of a class: it loads the class's grid settings, draws a preview
    /// and saves it. A load, a draw or a save that fails is shown, and a preview of the classes
    /// chosen before is not left to be saved for others.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class HeatGridsJobTests
    {
        private readonly ITimingServiceClient _client;

        public HeatGridsJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        /// <summary>
        /// Creates a track, a race class and an event under the default promoter with one
        /// total-time class group, then adds four drivers. It returns the event id and every heat
        /// group of every grouping, flattened into one array. The code argument names the track,
        /// class and event, so each test's data stays apart on the shared service.
        /// </summary>
        private async Task<(int eventId, CompetitorGroupInfo[] groups)> EventWithDrivers(string code)
        {
            var track = await _client.AddTrack(code, code + " Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var raceClass = await _client.AddRaceClass(code, code + " Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var eventId = (await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, code + " Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9),
                new[] { new ClassGroupInfo { Name = code, ClassCodes = code, Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } })).NewEventId;
            foreach (var name in new[] { "Ann Lee", "Bob Ray", "Cal Poe", "Dee Orr" })
            {
                // Each number is the name's length plus the char code of its first letter: "Ann
                // Lee" gives 7 + 65 = 72, and the others give 73, 74 and 75, so no two drivers
                // share a number.
                await _client.AddCompetitor(eventId, raceClass.RaceClassId, name, number: (name.Length + name[0]).ToString());
            }
            return (eventId, (await _client.GetHeatGroups(eventId)).Groupings.SelectMany(g => g.Groups).ToArray());
        }

        /// <summary>
        /// What the user fills in where the club has no defaults: heats of 8 minutes, no practice
        /// and no finals.
        /// </summary>
        private static void Enter(RandomGridSettingsViewModel settings)
        {
            settings.SelectedPracticeType = "No Practice";
            settings.HeatsDuration = SessionDuration.WithTime(TimeSpan.FromMinutes(8));
            settings.CreateFinals = false;
        }

        [Fact]
        public async Task SettingsThatFailToLoad_AreShown_AndThePreviousPreviewIsNotOfferedForSaving()
        {
            var (eventId, groups) = await EventWithDrivers("HGL");
            // The screen's callback is given an already completed task, so anything the screen
            // awaits on it finishes at once.
            var settings = new RandomGridSettingsViewModel(() => Task.CompletedTask);
            await settings.Initialize(eventId, groups, _client, new PrintOptionsFlyoutViewModel(_client));
            Enter(settings);
            await settings.Regenerate();
            // GridError is passed as the assertion message, so a failed preview reports the
            // screen's own error text.
            Assert.True(settings.CanUpdateGrids, settings.GridError);

            // The event is gone when the next classes are picked.
            await settings.Initialize(int.MaxValue, groups, _client, new PrintOptionsFlyoutViewModel(_client));

            // Re-initialising with the missing event must show the service's error. CanUpdateGrids
            // being false shows that the preview drawn for the earlier classes can no longer be
            // saved.
            Assert.Contains("not found", settings.GridError);
            Assert.False(settings.CanUpdateGrids);
        }

        [Fact]
        public async Task GridsThatFailToSaveOrDraw_ShowTheError()
        {
            var (eventId, groups) = await EventWithDrivers("HGS");
            // The proxy implements the client interface and sends every call through CallThrows.
            // Its Client and Call members are reached by casting through object. The print flyout
            // is given the same proxy.
            var client = DispatchProxy.Create<ITimingServiceClient, CallThrows>();
            ((CallThrows)(object)client).Client = _client;
            var settings = new RandomGridSettingsViewModel(() => Task.CompletedTask);
            await settings.Initialize(eventId, groups, client, new PrintOptionsFlyoutViewModel(client));
            Enter(settings);
            await settings.Regenerate();
            Assert.True(settings.CanUpdateGrids, settings.GridError);

            ((CallThrows)(object)client).Call = nameof(ITimingServiceClient.CreateOrUpdateHeatGrids);
            await settings.UpdateGrids();
            // A failed save is shown with this prefix, while the failed draw below shows only the
            // bare message.
            Assert.Equal("Error updating grids. The connection dropped", settings.GridError);

            ((CallThrows)(object)client).Call = nameof(ITimingServiceClient.GenerateRandomHeatGrids);
            await settings.Regenerate();
            Assert.Equal("The connection dropped", settings.GridError);
        }
    }
}
