/*
 * Exercises the event info panel and its flyouts against the client from the shared service
 * fixture. Each test creates its own track, event and sessions through the client and looks up the
 * default promoter. It drives a view model the way the user would, then reads the result back from
 * the service or from the view model. Failures come from asking for int.MaxValue, an event id the
 * service does not hold. Those tests check that the error text appears, that buttons come back and
 * that the user's edits are kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events;
using ObriNo.UI.Modules.Events.Flyouts;
using ObriNo.UI.Modules.Events.Flyouts.Import;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The info panel of an open event: it shows the event's settings, the user changes them and
    /// presses save, and the service holds the change.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class EventInfoJobTests
    {
        private readonly ITimingServiceClient _client;

        public EventInfoJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task EditedEventInfo_IsSavedToTheService()
        {
            var track = await _client.AddTrack("INF", "Info Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Club Round", KartAssignmentType.Manual, false,
                DateTime.Today.AddHours(9), new ClassGroupInfo[0]);
            Assert.True(created.Success, created.Error);
            // Built with real flyout view models over the same client. An ImmediateScheduler runs
            // scheduled work at once on the calling thread, and the null arguments are passed as
            // they stand.
            var info = new EventInfoViewModel(_client, new ReactiveMessenger(), null, new TimingSettings(_client, NullLogger.Instance),
                new DispatchedSchedulerWrapper(ImmediateScheduler.Instance), new PrintOptionsFlyoutViewModel(_client), new UploadResultFlyoutViewModel(_client),
                new AddClassFlyoutViewModel(_client), null, new SetRaceNumbersViewModel(_client), new AdjustSessionStartTimesViewModel(_client),
                new AdjustSessionDurationsViewModel(_client), new ImportCompetitorsFlyoutViewModel(_client), new ExportFiaIrkResultFlyoutViewModel(_client));

            // After Initialize, the tuple check confirms the panel shows what CreateEmptyEvent was
            // given, before any edit.
            await info.Initialize(created.NewEventId);
            Assert.Null(info.ErrorMessage);
            Assert.Equal(("Club Round", track.TrackId, promoter.PromoterId, false), (info.EventName, info.SelectedTrack.Id, info.SelectedPromoter.Id, info.PublishNotifications));
            info.EventName = "Club Round 2";
            info.PublishNotifications = true;
            // Changing the name and the notification flag must enable saving.
            Assert.True(info.CanSave);
            await info.Save();

            Assert.Null(info.ErrorMessage);
            var saved = (await _client.FindEvent(created.NewEventId)).Event;
            // Track and kart assignment are checked too, so saving must keep the fields the test
            // left alone.
            Assert.Equal(("Club Round 2", true, track.TrackId, KartAssignmentType.Manual), (saved.Name, saved.PublishNotifications, saved.TrackId, saved.KartAssignmentType));
        }

        [Fact]
        public async Task FailedFiaExport_CanBeTriedAgain()
        {
            var export = new ExportFiaIrkResultFlyoutViewModel(_client);
            // An event the service no longer holds, so the export fails.
            await export.Show(int.MaxValue);
            // ExportResults is not awaited. The wait below holds until CanExportResults is true
            // again, and then the message must start with the retry text.
            export.ExportResults();

            await TimingServiceCollection.Until(() => export.CanExportResults, "the export button to come back");
            Assert.StartsWith("Export failed, please retry", export.Message);
        }

        [Fact]
        public async Task FiaExport_OfAnEventThatFailsToLoad_ListsNoSessionsOfTheEventBefore()
        {
            var track = await _client.AddTrack("FIA", "Export Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Export Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9), new ClassGroupInfo[0]);
            await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Today.AddHours(10), Duration = "10m", TrackId = track.TrackId, SessionTypeId = 1 });
            var export = new ExportFiaIrkResultFlyoutViewModel(_client);
            await export.Show(created.NewEventId);
            // A real event with one session lists exactly that session.
            Assert.Single(export.Sessions);

            // An event the service no longer holds, so its sessions fail to load.
            await export.Show(int.MaxValue);
            // The failed second Show must clear the first event's session rather than keep it.
            Assert.Empty(export.Sessions);
        }

        [Fact]
        public async Task StartTimesThatFailToSaveOnClose_StayOpenWithTheChanges()
        {
            var track = await _client.AddTrack("AST", "Start Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Start Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9), new ClassGroupInfo[0]);
            await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Today.AddHours(10), Duration = "10m", TrackId = track.TrackId, SessionTypeId = 1 });
            var times = new AdjustSessionStartTimesViewModel(_client);
            await times.Show(created.NewEventId);

            // The start time is typed as "10.30" and the flyout is closed. Applying the changes
            // then fails, so the flyout must stay open, show the error and keep the typed text.
            times.Sessions.Single().StartTimeStrig = "10.30";
            times.CloseFlyout.Execute(null);
            // Awaited after CloseFlyout, so the save attempt has finished before the checks run.
            await times.ExitApplyChanges();

            Assert.True(times.ShowErrorMessage);
            Assert.True(times.IsOpen);
            Assert.Equal("10.30", times.Sessions.Single().StartTimeStrig);
        }

        [Fact]
        public async Task ImportedCompetitorsFile_AddsEachRowByItsMappedColumns()
        {
            var track = await _client.AddTrack("IMC", "Import Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var raceClass = await _client.AddRaceClass("IMP", "Import Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Import Round", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9),
                new[] { new ClassGroupInfo { Name = "Import", ClassCodes = "IMP", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } });
            Assert.True(created.Success, created.Error);
            // A spreadsheet's export: an empty first column and a blank last line.
            var file = Path.GetTempFileName();
            // A header and two rows. Each row's leading empty field lines up under the empty first
            // heading, and the trailing blank line must not become a competitor.
            File.WriteAllText(file, ",Id,No,Class,FirstName,LastName\n,E1,7,IMP,Ann,Lee\n,E2,8,IMP,Bo,Ray\n\n");
            var import = new ImportCompetitorsFlyoutViewModel(_client);

            // Show takes the event id together with the event's championships as read from the
            // service.
            await import.Show(created.NewEventId, (await _client.GetEventChampionships(created.NewEventId)).Championships.ToList());
            import.FileName = file;
            await import.LoadFile();
            var mapping = (ImportCompetitorsMappingViewModel)import.Step;
            // Each column is mapped to the known column named like its heading.
            foreach (var column in mapping.Map)
            {
                column.SelectedKnownColumn = column.Heading;
            }
            // Next moves the flyout from the mapping step to the import step, whose CanImport must
            // then be true.
            mapping.Next();
            var rows = (ImportCompetitorsImportViewModel)import.Step;
            Assert.True(rows.CanImport);
            await rows.Import();
            File.Delete(file);

            var entered = (await _client.GetEventCompetitors(created.NewEventId, null)).Competitors;
            // Ordered by number, each competitor shows its number, a name made of the first and
            // last name, and an external id taken from the Id column.
            Assert.Equal(new[] { "7 Ann Lee E1", "8 Bo Ray E2" }, entered.OrderBy(c => c.Number).Select(c => $"{c.Number} {c.Name} {c.ExternalId}"));
        }
    }
}
