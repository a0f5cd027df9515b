/*
 * Runs the championship standings table and the copy flyout against the client from the shared
 * service fixture, causing failures to check the messages the user sees. The table test creates a
 * race class and a championship through the real client. It then gives the view model a client
 * wrapped by CallFails.Create for UploadChampionshipTable; the expected text shows that call
 * failing with "Operation timed out".
 */
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Championships;
using ObriNo.UI.Modules.Championships.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// A championship's standings table and its actions, against the service.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class ChampionshipJobTests
    {
        private readonly ITimingServiceClient _client;

        public ChampionshipJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task TableUploadThatFails_IsShown()
        {
            var raceClass = await _client.AddRaceClass("CUP", "Upload Karts", new SubClassInfo[0], false, false, true, false,
                TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000");
            await _client.AddChampionship(raceClass.RaceClassId, "Upload Cup");
            var champ = (await _client.GetChampionships()).Championships.Single(c => c.ChampionshipName == "Upload Cup");
            // ImmediateScheduler runs scheduled work at once on the calling thread, so the table's
            // updates have happened by the time each await returns.
            var table = new ChampionshipTableViewModel(CallFails.Create(_client, nameof(ITimingServiceClient.UploadChampionshipTable)), new ReactiveMessenger(),
                NullLogger.Instance, null, null, null, null, new DispatchedSchedulerWrapper(ImmediateScheduler.Instance));
            await table.Initialize(champ.ChampionshipId, "Upload Cup");

            await table.UploadToWeb();
            Assert.Equal("Upload failed, please retry. Error Operation timed out", table.ErrorMessage);
        }

        [Fact]
        public async Task CopyOfAChampionshipThatFailsToLoad_ShowsWhy()
        {
            var copy = new CopyChampionshipFlyoutViewModel(_client);
            // A championship the service no longer holds.
            await copy.Show(int.MaxValue);

            // The flyout stays open after the failed load, so the error is still there to be read.
            Assert.True(copy.IsOpen);
            Assert.Equal($"Loading failed, Championship {int.MaxValue} not found", copy.Error);
        }
    }
}
