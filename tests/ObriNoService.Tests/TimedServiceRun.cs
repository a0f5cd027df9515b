using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Castle.Windsor;
using DecoderSimulator;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Decoder;
using ObriNoService.Contracts.Dto.Import;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// The service in-process over a new database, with HOME in a temp folder, set up as a club
    /// sets it up first (settings, a track whose start/finish loop is a P3 decoder stand-in, a
    /// class and a points scheme), so a fixture can arrange its event and time its sessions from
    /// decoder passings.
    /// </summary>
    public abstract class TimedServiceRun : IAsyncLifetime
    {
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
        private readonly DecoderServer _decoder = new DecoderServer(IPAddress.Loopback, 0);
        private IWindsorContainer _container;
        private TimingServer _server;

        public string Home { get; } = Path.Combine(Path.GetTempPath(), "ObriNoService.Tests", Guid.NewGuid().ToString("N"));
        public TimingServiceClient Client { get; private set; }
        public int PromoterId { get; private set; }
        public int TrackId { get; private set; }
        public int RaceClassId { get; private set; }
        public int PointSchemeId { get; private set; }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", Home);
            _decoder.Start();
            await Start();

            Assert.True((await Client.Setup.ApplyInitialSettings(true, false, "Club Racing", "club", "club", 1, "", "club", "", null, null, null, 0, null, null, false, KartAssignmentType.Manual)).Success);
            await Client.SaveTimingSetting(TimingSettingKey.ClockStartMode, ClockStartMode.GreenFlag.ToString());
            await Client.AddPrinter("Office", "PDF", 1, 1, true);
            PromoterId = (await Client.GetPromoters()).Promoters.Single(p => p.IsDefault).PromoterId;
            TrackId = (await Client.AddTrack("JBC", "Jobs Circuit", 1000, "Standard", false, false, null, null, new TrackFlagPointInfo[0])).TrackId;
            Assert.True((await Client.Decoder.SaveDecoderSettings(DecoderType.Tranx3, "", "", "", TimeSyncModeInfo.None, 0, false, new ExternalPhotocellSettings(),
                new[] { new LoopSettingsInfo { LoopType = LoopType.StartFinish, DecoderConnectionDetails = "127.0.0.1:" + _decoder.Port } })).Success);
            RaceClassId = (await Client.AddRaceClass("SNR", "Senior", new SubClassInfo[0], false, false, true, true, TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000")).RaceClassId;
            var scheme = await Client.AddPointScheme("Club points", PointSchemeTypeInfo.Standard, false, false, "0", "0", "0", new[] { "10", "8", "6", "5", "4", "3" });
            Assert.True(scheme.Success, scheme.Error);
            PointSchemeId = scheme.PointSchemeId.Value;

            await Arrange();
        }

        /// <summary>
        /// Sets up the fixture's event; runs once the club is set up.
        /// </summary>
        protected abstract Task Arrange();

        /// <summary>
        /// An event for the class with drivers numbered 11 onwards on transponders 1001 onwards.
        /// </summary>
        protected async Task<(int EventId, int[] EventCompetitorIds)> CreateEvent(string name, int drivers, int? championshipId = null)
        {
            var newEvent = await Client.CreateEmptyEvent(TrackId, PromoterId, name, KartAssignmentType.FirstLoopPassing, true, DateTime.Now,
                new[] { new ClassGroupInfo { Name = "Senior", ClassCodes = "SNR", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = RaceClassId, ChampionshipId = championshipId } } } });
            Assert.True(newEvent.Success, newEvent.Error);
            var competitorIds = new int[drivers];
            for (var i = 0; i < drivers; i++)
            {
                competitorIds[i] = (await Client.AddCompetitor(newEvent.NewEventId, RaceClassId, "Driver " + (char)('A' + i), number: (11 + i).ToString(), personalTx: 1001 + i)).EventCompetitorId.Value;
            }

            return (newEvent.NewEventId, competitorIds);
        }

        /// <summary>
        /// The service reads its loops when it starts.
        /// </summary>
        protected async Task Restart()
        {
            Stop();
            await Start();
        }

        /// <summary>
        /// Times the session from decoder crossings, the drivers finishing in order of their
        /// numbers a second and a half apart, then issues its result. The first crossing is
        /// <paramref name="lead"/> seconds after the green flag.
        /// </summary>
        protected async Task<ConfirmedResultInfo[]> Time(int eventId, int sessionId, int laps, int lead = 40)
        {
            var drivers = (await Client.GetSessionCompetitors(sessionId)).SessionCompetitors.OrderBy(c => int.Parse(c.Number)).ToList();
            var finished = new TaskCompletionSource<bool>();
            using (Client.SessionStateChanged.Subscribe(n =>
                   {
                       if (n.NewStatus == SessionState.Finished)
                       {
                           finished.TrySetResult(true);
                       }
                   }))
            {
                Assert.True((await Client.ChangeSession(eventId, sessionId)).Success);
                Assert.True((await Client.StartSession(sessionId)).Success);
                var first = DateTime.UtcNow.AddSeconds(lead);
                for (var lap = 0; lap <= laps; lap++)
                {
                    for (var i = 0; i < drivers.Count; i++)
                    {
                        _decoder.SendPassing(drivers[i].TransponderNumber, first.AddSeconds(lap * 30 + i * 1.5));
                    }
                }

                await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }

            await Task.Delay(1000);
            var issued = await Client.RecalculateResult(sessionId, false);
            Assert.True(issued.Success, issued.Error);
            return issued.Result;
        }

        /// <summary>
        /// The numbers of the session's drivers in grid order.
        /// </summary>
        public async Task<string[]> Grid(int sessionId)
        {
            return (await Client.GetSessionCompetitors(sessionId)).SessionCompetitors.OrderBy(c => c.GridPosition).Select(c => c.Number).ToArray();
        }

        /// <summary>
        /// The numbers of the session's result in finishing order.
        /// </summary>
        public async Task<string[]> Result(int sessionId)
        {
            return (await Client.GetSessionResult(sessionId, null, false)).Result.OrderBy(r => r.Position).Select(r => r.Number).ToArray();
        }

        private async Task Start()
        {
            var bootstrapper = new Bootstrapper();
            _container = bootstrapper.CreateContainer(Path.Combine(Home, "timing.db3"));
            _server = bootstrapper.StartServer(_container, ServiceFixture.ServiceIp, 2012);
            Client = new TimingServiceClient(NullLogger.Instance, GetType().Name);
            Assert.True(await Client.ConnectTo(ServiceFixture.ServiceIp, 10000));
        }

        private void Stop()
        {
            Client.Dispose();
            _server.Stop();
            _container.Dispose();
        }

        public Task DisposeAsync()
        {
            Stop();
            _decoder.Dispose();
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }

            return Task.CompletedTask;
        }
    }
}
