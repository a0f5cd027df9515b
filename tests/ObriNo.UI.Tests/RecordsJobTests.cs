/*
 * Drives the records module against the shared in-process timing service. The test adds a track, a
 * class and two lap records through the client. It then sets the module's track and class the way
 * the screen's pickers would, and waits on the module's asynchronous loads until the class's
 * records appear.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Records;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Xunit;
using static ObriNo.UI.Tests.TimingServiceCollection;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The records module: the user picks a track and a class, and the class's lap records open
    /// with the fastest one selected for editing.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class RecordsJobTests
    {
        private readonly ITimingServiceClient _client;

        public RecordsJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task ClassRecords_OpenWithTheFastestRecordSelected()
        {
            var track = await _client.AddTrack("REC", "Record Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var raceClass = await _client.AddRaceClass("RC", "Record Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            // The slower record is added first, so a selection that followed insertion order would
            // pick Slow Sam and fail the final assertion.
            await _client.AddTrackRecord(track.TrackId, raceClass.RaceClassId, null, DateTime.Today, TimeStamp.FromSeconds(45.5), "Slow Sam");
            var fastest = await _client.AddTrackRecord(track.TrackId, raceClass.RaceClassId, null, DateTime.Today, TimeStamp.FromSeconds(44.25), "Fast Fay");
            Assert.True(fastest.Success, fastest.Error);
            // ImmediateScheduler runs dispatched work inline on the calling thread, so no UI
            // dispatcher is needed.
            var module = new RecordsModuleViewModel(_client, new DispatchedSchedulerWrapper(ImmediateScheduler.Instance), new PrintOptionsFlyoutViewModel(_client),
                new ReactiveMessenger(), NullLogger.Instance);

            module.SelectedTrack = (await _client.GetTracks(false)).Tracks.Single(t => t.TrackId == track.TrackId);
            await Until(() => module.Classes.Any(c => c.Class.RaceClassId == raceClass.RaceClassId), "the track's classes");
            module.SelectedClasse = module.Classes.Single(c => c.Class.RaceClassId == raceClass.RaceClassId);

            // ActiveItem stays null until the class is selected and its records load; the
            // null-conditional keeps the condition false, instead of throwing, until then.
            await Until(() => module.ActiveItem?.Records.Count == 2, "the class's records");
            Assert.Equal("Fast Fay", module.ActiveItem.SelectedRecord.CompetitorName);
        }
    }
}
