/*
 * Runs a whole club race in-process against a decoder simulator, then checks the result, issuing,
 * reports, exports and the web controllers. The TimedRace fixture sets HOME to a temp folder and
 * starts the service on a new database. It does first-time setup and adds a track whose
 * start/finish loop points at the simulator. It adds a class, an event, a four-lap final and three
 * competitors, then restarts the service so the loop is read. After subscribing to live
 * notifications it starts the session and feeds five staggered passings per transponder, waiting
 * until the session reports Finished. The tests then read the stored race and the counts gathered
 * from the notifications.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Castle.Windsor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DecoderSimulator;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Decoder;
using ObriNoService.Contracts.Dto.Import;
using Xunit;

// Every service test binds 127.0.0.43:2012 and sets the one service locator, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriNoService.Tests
{
    /// <summary>
    /// A club race run as the desktop client runs it: first-time setup, a track whose start/finish
    /// loop is a TranX Pro decoder, a class, an event with three competitors and a four lap race,
    /// timed from the decoder's passings after the service restarts with the new loop.
    /// </summary>
    public class RaceWorkflowTests : IClassFixture<RaceWorkflowTests.TimedRace>
    {
        private readonly TimedRace _race;

        public RaceWorkflowTests(TimedRace race)
        {
            _race = race;
        }

        [Fact]
        public async Task DecoderPassings_AreTimedLiveAndTheRaceEndsOnItsLaps()
        {
            // Live passings arrived for all three transponders and only for them.
            Assert.Equal(new[] { 1001, 1002, 1003 }, _race.LivePassings.Keys.OrderBy(t => t));
            // Five crossings are sent per transponder, so each should be seen at least four times.
            Assert.All(_race.LivePassings.Values, count => Assert.True(count >= 4));
            Assert.Contains(SessionState.Finished, _race.LiveStates);
            Assert.True(_race.LiveResults > 0);

            var result = await _race.Client.GetSessionResult(_race.SessionId, null, false);

            Assert.True(result.Success, result.Error);
            var rows = result.Result.OrderBy(r => r.Position).ToList();
            Assert.Equal(new[] { "Ann Able", "Bob Baker", "Cat Cole" }, rows.Select(r => r.Name));
            Assert.All(rows, r => Assert.Equal(4, r.NumberOfLaps));
            // Crossings are 30 s apart for every driver, so the best lap is exactly 30 s.
            Assert.Equal(TimeStamp.FromSeconds(30), rows[0].BestLaptime);
            // Each driver crosses 1.5 s after the one before (i * 1.5), giving gaps of 1.500 and
            // 3.000. The leader has no gap, which is mapped to an empty string.
            Assert.Equal(new[] { "", "1.500", "3.000" }, rows.Select(r => r.Gap ?? ""));
        }

        [Fact]
        public async Task IssuingTheResult_ConfirmsIt()
        {
            var issued = await _race.Client.RecalculateResult(_race.SessionId, false);
            var session = await _race.Client.GetSession(_race.SessionId);

            Assert.True(issued.Success, issued.Error);
            Assert.Equal("Ann Able", issued.Result.OrderBy(r => r.Position).First().Name);
            Assert.Equal(SessionState.ResultConfirmed, session.Session.Status);
            Assert.True(session.Session.CurrentResultVersion >= 1);
        }

        [Fact]
        public async Task ForcedRecalculation_GivesTheIssuedResultAgain()
        {
            Assert.True((await _race.Client.RecalculateResult(_race.SessionId, false)).Success);

            // true forces the result to be worked out again, while false on the next line reads
            // the stored result; both must give the same order.
            var recalculated = await _race.Client.GetSessionResult(_race.SessionId, null, true);
            var stored = await _race.Client.GetSessionResult(_race.SessionId, null, false);

            Assert.True(recalculated.Success, recalculated.Error);
            Assert.Equal(new[] { "Ann Able", "Bob Baker", "Cat Cole" }, recalculated.Result.OrderBy(r => r.Position).Select(r => r.Name));
            Assert.Equal(new[] { "Ann Able", "Bob Baker", "Cat Cole" }, stored.Result.OrderBy(r => r.Position).Select(r => r.Name));
        }

        [Fact]
        public async Task ResultReportAndCsvExport_AreWritten()
        {
            var printed = await _race.Client.Reports.PrintResult(new[] { _race.SessionId }, ReportOutput.Pdf,
                new[] { Tuple.Create(string.Empty, 1) }, true, false, null, false);
            var exported = await _race.Client.ExportCsvResults(_race.EventId);

            Assert.True(printed.Success, printed.Error);
            // The client is not on the service's own address, so the PDF comes back gzipped.
            using var pdf = new GZipStream(new MemoryStream(Assert.Single(printed.ReportFiles).Data), CompressionMode.Decompress);
            Assert.Equal("%PDF", new StreamReader(pdf).ReadLine().Substring(0, 4));
            Assert.True(exported.Success, exported.Error);
            // The export goes under the temp HOME the fixture set up.
            Assert.StartsWith(_race.Home, exported.FilePath);
            var lines = File.ReadAllLines(Path.Combine(exported.FilePath, "Results.txt"));
            // The header row is skipped, and column 6 of each line holds the competitor's name.
            Assert.Equal(new[] { "Ann Able", "Bob Baker", "Cat Cole" }, lines.Skip(1).Select(l => l.Split(',')[6]));
        }

        [Fact]
        public async Task ResultReport_ListingASessionNoLongerThere_IsStillPrinted()
        {
            // 999999 is an id with no session behind it; the report is still made as a single
            // file.
            var printed = await _race.Client.Reports.PrintResult(new[] { _race.SessionId, 999999 }, ReportOutput.Pdf,
                new[] { Tuple.Create(string.Empty, 1) }, false, false, null, false);

            Assert.True(printed.Success, printed.Error);
            Assert.Single(printed.ReportFiles);
        }

        [Fact]
        public async Task WebApps_ShowTheRaceFromTheService()
        {
            // The web controllers are built directly over the fixture's client rather than hosted.
            var sessionList = await new ObriNo.Web.Private.Core.Controllers.EventController(_race.Client, new PrivenexLog4NetLoggerFactory())
                .GetEventSessionList(_race.EventId);
            var previousResult = await new ObriNo.Web.Public.Core.Controllers.PreviousRaceResultController(_race.Client,
                new ObriNo.Web.Public.Core.Services.DnsClient(), new HttpContextAccessor()).GetPreviousResult(_race.EventId);

            // The action results are serialized so their anonymous values can be read by property
            // name, with the casing the controllers used.
            var sessions = JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(sessionList).Value).GetProperty("sessions");
            var final = Assert.Single(sessions.EnumerateArray());
            Assert.Equal("Final", final.GetProperty("Name").GetString());
            Assert.Equal(_race.SessionId, final.GetProperty("Id").GetInt32());
            var result = JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(previousResult).Value);
            Assert.Equal(_race.SessionId, result.GetProperty("sessionId").GetInt32());
            Assert.Equal(new[] { "Ann Able", "Bob Baker", "Cat Cole" },
                result.GetProperty("items").EnumerateArray().OrderBy(r => r.GetProperty("Position").GetInt32()).Select(r => r.GetProperty("Name").GetString()));
        }

        /// <summary>
        /// The service in-process over a new database, with HOME in a temp folder so reports and
        /// exports land there, and a P3 decoder stand-in on a free port.
        /// </summary>
        public sealed class TimedRace : IAsyncLifetime
        {
            /// <summary>
            /// Kept so that DisposeAsync can put HOME back.
            /// </summary>
            private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
            /// <summary>
            /// Port 0 lets the simulator take a free port, which the loop settings read back
            /// through Port.
            /// </summary>
            private readonly DecoderServer _decoder = new DecoderServer(IPAddress.Loopback, 0);
            private IWindsorContainer _container;
            private TimingServer _server;

            public string Home { get; } = Path.Combine(Path.GetTempPath(), "ObriNoService.Tests", Guid.NewGuid().ToString("N"));
            public TimingServiceClient Client { get; private set; }
            public int EventId { get; private set; }
            public int SessionId { get; private set; }
            public ConcurrentDictionary<int, int> LivePassings { get; } = new ConcurrentDictionary<int, int>();
            public ConcurrentBag<SessionState> LiveStates { get; } = new ConcurrentBag<SessionState>();
            /// <summary>
            /// A field rather than a property, so that Interlocked.Increment can take it by ref
            /// from the notification handler.
            /// </summary>
            public int LiveResults;

            public async Task InitializeAsync()
            {
                // Creates the folders under the temp HOME before HOME is switched to it.
                Directory.CreateDirectory(Path.Combine(Home, ".config"));
                Directory.CreateDirectory(Path.Combine(Home, "Documents"));
                Environment.SetEnvironmentVariable("HOME", Home);
                _decoder.Start();
                await Start();

                var setup = await Client.Setup.ApplyInitialSettings(true, false, "Club Racing", "club", "club", 1, "", "club", "", null, null, null, 0, null, null, false, KartAssignmentType.Manual);
                Assert.True(setup.Success, setup.Error);
                // The race clock starts on the green flag.
                await Client.SaveTimingSetting(TimingSettingKey.ClockStartMode, ClockStartMode.GreenFlag.ToString());
                // Stored even where the host has no print spooler to list its printers.
                await Client.AddPrinter("Office", "PDF", 1, 1, true);
                var promoter = (await Client.GetPromoters()).Promoters.Single(p => p.IsDefault);
                var track = await Client.AddTrack("WFC", "Workflow Circuit", 1000, "Standard", false, false, null, null, new TrackFlagPointInfo[0]);
                // The one start/finish loop connects to the simulator's loopback port.
                var loops = await Client.Decoder.SaveDecoderSettings(DecoderType.Tranx3, "", "", "", TimeSyncModeInfo.None, 0, false, new ExternalPhotocellSettings(),
                    new[] { new LoopSettingsInfo { LoopType = LoopType.StartFinish, DecoderConnectionDetails = "127.0.0.1:" + _decoder.Port } });
                Assert.True(loops.Success, loops.Error);
                var raceClass = await Client.AddRaceClass("SNR", "Senior", new SubClassInfo[0], false, false, true, true, TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000");
                // Karts are assigned by first loop passing, and the class group is timed on total
                // time.
                var newEvent = await Client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Workflow Cup", KartAssignmentType.FirstLoopPassing, true, DateTime.Now,
                    new[] { new ClassGroupInfo { Name = "Senior", ClassCodes = "SNR", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } });
                Assert.True(newEvent.Success, newEvent.Error);
                EventId = newEvent.NewEventId;
                var race = await Client.AddSession(EventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "4L", TrackId = track.TrackId, SessionTypeId = (int)SessionType.Race });
                Assert.True(race.Success, race.Error);
                SessionId = race.NewSessionId;
                var entries = new[] { ("Ann Able", 1001), ("Bob Baker", 1002), ("Cat Cole", 1003) };
                var competitorIds = new int[entries.Length];
                for (var i = 0; i < entries.Length; i++)
                {
                    // Numbers run 11, 12, 13, and the personal transponders run 1001 to 1003.
                    competitorIds[i] = (await Client.AddCompetitor(EventId, raceClass.RaceClassId, entries[i].Item1, number: (11 + i).ToString(), personalTx: entries[i].Item2)).EventCompetitorId.Value;
                }

                Assert.True((await Client.AddCompetitorsToSession(EventId, SessionId, competitorIds)).Success);

                // The service reads its loops when it starts.
                Stop();
                // The loops were saved while the service ran, so it is stopped and started again
                // to pick them up.
                await Start();
                var finished = new TaskCompletionSource<bool>();
                // Counts the passings per transponder: the first one adds 1, and later ones
                // increment the count.
                Client.PassingAdded.Subscribe(n => LivePassings.AddOrUpdate(n.Passing.Transponder, 1, (_, c) => c + 1));
                Client.SessionResultChanged.Subscribe(_ => System.Threading.Interlocked.Increment(ref LiveResults));
                Client.SessionStateChanged.Subscribe(n =>
                {
                    LiveStates.Add(n.NewStatus);
                    if (n.NewStatus == SessionState.Finished)
                    {
                        finished.TrySetResult(true);
                    }
                });
                // The session is made current before it is started.
                Assert.True((await Client.ChangeSession(EventId, SessionId)).Success);
                Assert.True((await Client.StartSession(SessionId)).Success);

                // Five crossings each, 30 s apart; the first a while after the green flag.
                var first = DateTime.UtcNow.AddSeconds(40);
                // Sends five crossings for each of three drivers, 30 s per lap and 1.5 s apart.
                // For example, the second driver's third crossing is stamped first + 61.5 s.
                for (var lap = 0; lap < 5; lap++)
                {
                    for (var i = 0; i < entries.Length; i++)
                    {
                        _decoder.SendPassing(entries[i].Item2, first.AddSeconds(lap * 30 + i * 1.5));
                    }
                }

                // WaitAsync throws TimeoutException if Finished is not reported within 30 s, so
                // setup fails instead of hanging.
                await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Gives notifications that arrive after Finished time to reach the counters.
                await Task.Delay(1000);
            }

            /// <summary>
            /// Builds the container over the database under HOME, starts the server and connects a
            /// new client.
            /// </summary>
            private async Task Start()
            {
                var bootstrapper = new Bootstrapper();
                _container = bootstrapper.CreateContainer(Path.Combine(Home, "timing.db3"));
                _server = bootstrapper.StartServer(_container, ServiceFixture.ServiceIp, 2012);
                Client = new TimingServiceClient(NullLogger.Instance, "RaceWorkflowTests");
                Assert.True(await Client.ConnectTo(ServiceFixture.ServiceIp, 10000));
            }

            /// <summary>
            /// Disposes the client before stopping the server and disposing the container.
            /// </summary>
            private void Stop()
            {
                Client.Dispose();
                _server.Stop();
                _container.Dispose();
            }

            /// <summary>
            /// Puts HOME back and deletes the temp folder; an IOException during the delete is
            /// ignored so teardown still completes.
            /// </summary>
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
}
