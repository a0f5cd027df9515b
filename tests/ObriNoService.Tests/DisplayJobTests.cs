/*
 * Tests the display settings, the live results posts and the result uploads against one timed
 * race. The PublishedRace fixture starts a FolderResultServer on a free local port, with received
 * files in ReceivedFolder. It writes the live timing and result upload addresses into the exe's
 * app settings, then times a three-driver, two-lap race with the web publisher on. The tests read
 * those files or call the client. Two tests build an RMonitor SessionState directly, with no
 * service. Disposing the fixture removes the settings and the server.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObriNo.Core.Model;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using CompetitorInfo = RaceManagement.Core.Model.CompetitorInfo;
using SessionState = ObriNoService.Displays.RMonitor.SessionState;
using ResultServer;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// The displays of a new database as the desktop's display settings use them: the displays are
    /// listed, the live results display switched on posts the timed race to the promoter's live
    /// timing address (WebPublishUrl at the first-time setup, here a result server stand-in in
    /// this process), and a new flag point keeps its code. The race's results are uploaded to the
    /// promoter's results site (ResultApiUrl, the same stand-in) as the desktop's upload does.
    /// </summary>
    public class DisplayJobTests : IClassFixture<DisplayJobTests.PublishedRace>
    {
        private readonly PublishedRace _race;

        public DisplayJobTests(PublishedRace race)
        {
            _race = race;
        }

        [Fact]
        public async Task NewDatabase_ListsItsDisplays_PublishesLiveResults_AndKeepsNewFlagPointCodes()
        {
            // The names, the driver notification address and the enabled flags are those a new
            // database is expected to hold; only the web publisher is on, since the fixture
            // enabled it.
            var displays = (await _race.Client.GetDisplaySettings()).DisplaySettings;
            Assert.Equal("Single Line Display", displays.SingleLineDisplay.Name);
            Assert.Equal("Multi Line Display", Assert.Single(displays.MultiLineDisplay).Name);
            Assert.Equal("Driver Notification", displays.EflagDisplay.Name);
            Assert.Equal("127.0.0.1", displays.EflagDisplay.ConnectionDetails);
            Assert.Equal("Safety Lights", displays.SafetyLights.Name);
            Assert.Equal("RMonitor", displays.RMonitorDisplay.Name);
            Assert.Equal("Web Publisher", displays.LiveTiming.Name);
            Assert.True(displays.LiveTiming.Enabled);
            Assert.False(displays.EflagDisplay.Enabled);

            // Live timing posts are read back by file name pattern; the race's post must list all
            // three drivers with two laps each, matching the two laps Arrange timed.
            var posts = Directory.GetFiles(_race.ReceivedFolder, "*-data_club.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
            Assert.Contains(posts, p => (string)p["SessionName"] == "Race"
                                        && p["Result"] is JArray rows && rows.Count == 3
                                        && rows.All(r => (int)r["NumberOfLaps"] == 2));

            // Only the flag point list is given; every other argument is null. The code is checked
            // in the reply and again in a fresh read, so it must survive the save.
            var saved = await _race.Client.UpdateDisplaySettings(null, null, null, null, null,
                new[] { new FlagPointInfo { Name = "Post 1", Code = "P1", SafetyLightId = "L1" } }, null);
            Assert.True(saved.Success, saved.Error);
            Assert.Equal("P1", Assert.Single(saved.FlagPoints).Code);
            Assert.Equal("P1", Assert.Single((await _race.Client.GetDisplaySettings()).DisplaySettings.FlagPoints).Code);
        }

        [Fact]
        public async Task ResultUploads_CarryAPenaltyGivenBetweenThem()
        {
            var client = _race.Client;
            // The ids are turned into strings because the upload JSON's ecid values are read as
            // strings.
            var ids = _race.EventCompetitorIds.Select(id => id.ToString()).ToArray();
            var winner = (await client.GetSessionResult(_race.SessionId, null, false)).Result.Single(r => r.Position == 1);
            // The penalty type is picked by id 8 from the service's list; Single fails the test if
            // that id is absent.
            var secondsPenalty = (await client.GetPenaltyTypes()).PenaltyTypes.Single(t => t.Id == 8);

            // There is one upload before the penalty and one after. The first is expected in
            // creation order. After a penalty of 5 on the winner, the winner drops from first to
            // third, giving [ids[1], ids[2], ids[0]].
            var first = await Upload();
            var added = await client.AddPenalty(_race.SessionId, winner.RaceCompetitorId, secondsPenalty, 5f, "Contact at turn 1", false, 0);
            Assert.True(added.Success, added.Error);
            var second = await Upload();

            Assert.Equal(ids, first);
            Assert.Equal(new[] { ids[1], ids[2], ids[0] }, second);
        }

        [Fact]
        public async Task RMonitorFeed_SwitchedOnTwice_StillAnswersAClient()
        {
            // The RMonitor display is enabled twice in a row; both calls must succeed, and the
            // feed must still serve a client afterwards.
            Assert.True((await _race.Client.EnableDisplay("RMonitor")).Success);
            Assert.True((await _race.Client.EnableDisplay("RMonitor")).Success);

            using var feed = new TcpClient();
            // The test expects the feed on loopback port 5000; WaitAsync fails a silent feed after
            // 5 seconds with a TimeoutException instead of letting the test hang.
            await feed.ConnectAsync(IPAddress.Loopback, 5000);
            using var reader = new StreamReader(feed.GetStream());
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));

            // Only the first character is checked: the line must start with "$".
            Assert.StartsWith("$", line);
        }

        [Fact]
        public void RMonitorBestLapPositions_GoToTheEarlierOfTwoEqualBestLaps()
        {
            // The state is built straight from a five-lap session, with no service involved.
            var state = new SessionState(new Session { Name = "Race", Track = new Track { Name = "Track" }, Duration = SessionDuration.WithLaps(5) });
            // Every entry has the same 30 second best lap; only the time at which it was set
            // differs.
            CompetitorInfo Entry(int id, double bestLapAt) => new CompetitorInfo(new RaceCompetitor { EventCompetitor = new EventCompetitor { Id = id, Competitor = new Competitor { Number = id.ToString(), Name = "Driver " + id } } }, false)
            {
                Seen = true, BestLaptime = TimeStamp.FromSeconds(30), BestLapTimestamp = TimeStamp.FromSeconds(bestLapAt)
            };

            state.UpdateCompetitors(new CurrentResult(null, new[] { Entry(1, 95), Entry(2, 65) }));

            // Driver 2 set the lap at 65 and driver 1 at 95, so driver 2 is expected first; the
            // tuple (2, 1) reads as (driver 1's position, driver 2's position).
            Assert.Equal((2, 1), (state.SessionCompetitorMap[1].BestLapPosition, state.SessionCompetitorMap[2].BestLapPosition));
        }

        [Fact]
        public void RMonitorFeed_LeavesOutTranspondersOfNoCompetitor()
        {
            var state = new SessionState(new Session { Name = "Race", Track = new Track { Name = "Track" }, Duration = SessionDuration.WithLaps(5) });
            var driver = new CompetitorInfo(new RaceCompetitor { EventCompetitor = new EventCompetitor { Id = 1, Competitor = new Competitor { Number = "11", Name = "Ann Able" } } }, false) { Seen = true };

            // The two extra entries carry only transponders 9001 and 9002 and no race competitor;
            // the map must keep only event competitor 1.
            state.UpdateCompetitors(new CurrentResult(null, new[] { driver, new CompetitorInfo { Transponder = 9001, Seen = true }, new CompetitorInfo { Transponder = 9002, Seen = true } }));

            Assert.Equal(new[] { 1 }, state.SessionCompetitorMap.Keys);
        }

        /// <summary>
        /// Uploads the race's results; the event competitor ids of the upload the stand-in
        /// received, in finishing order.
        /// </summary>
        private async Task<string[]> Upload()
        {
            var uploaded = await _race.Client.UploadResult(_race.EventId, DateTime.Today, "Live Cup", "LC1", new[] { _race.SessionId }, new int[0], true, Guid.NewGuid());
            Assert.True(uploaded.Success, uploaded.Error);
            // Max takes the greatest file name among the upload files, and the test relies on that
            // being the newest upload.
            var upload = JObject.Parse(File.ReadAllText(Directory.GetFiles(_race.ReceivedFolder, "*-api_v2_uploads.json").Max()));
            // Rows are sorted by their p value and reduced to their ecid, giving event competitor
            // ids in finishing order.
            return upload["sessions"][0]["results"].OrderBy(r => (int)r["p"]).Select(r => (string)r["ecid"]).ToArray();
        }

        /// <summary>
        /// A club set up with WebPublishUrl and ResultApiUrl on the stand-in; the live results
        /// display is switched on by name, as the desktop's live timing switch does, before a two
        /// lap race is timed.
        /// </summary>
        public sealed class PublishedRace : TimedServiceRun, IDisposable
        {
            private readonly FolderResultServer _server;

            public PublishedRace()
            {
                // Binding to port 0 lets the operating system pick a free port; the listener is
                // stopped again so the FolderResultServer can take that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // Home comes from TimedServiceRun; received files are kept under it.
                ReceivedFolder = Path.Combine(Home, "received");
                _server = new FolderResultServer($"http://127.0.0.1:{port}/", ReceivedFolder);
                // The doubled braces in the interpolated string leave a literal {0} in the saved
                // WebPublishUrl.
                SetAppSettings(("WebPublishUrl", $"http://127.0.0.1:{port}/data/{{0}}.json"), ("ResultApiUrl", $"http://127.0.0.1:{port}/"), ("TimeServers", "127.0.0.1"));
            }

            public string ReceivedFolder { get; }
            public int EventId { get; private set; }
            public int[] EventCompetitorIds { get; private set; }
            public int SessionId { get; private set; }

            protected override async Task Arrange()
            {
                (EventId, EventCompetitorIds) = await CreateEvent("Live Cup", 3);
                // A two-lap race for the three event competitors added next; this race's posts and
                // uploads are what the tests read.
                var race = await Client.AddSession(EventId, new UpdateSessionParams { SessionName = "Race", ScheduledStartTime = DateTime.Now, Duration = "2L", TrackId = TrackId, SessionTypeId = 3, PublishResults = true });
                Assert.True(race.Success, race.Error);
                SessionId = race.NewSessionId;
                Assert.True((await Client.AddCompetitorsToSession(EventId, SessionId, EventCompetitorIds)).Success);

                // Restart comes after the race is set up and before the web publisher is enabled
                // by name.
                await Restart();
                var enabled = await Client.EnableDisplay("Web Publisher");
                Assert.True(enabled.Success, enabled.Error);
                // Two laps are timed, matching the NumberOfLaps the first test expects.
                await Time(EventId, SessionId, 2);
            }

            private static void SetAppSettings(params (string Key, string Value)[] settings)
            {
                // Each key is removed before it is added, because adding a key that already exists
                // to the AppSettings collection appends to its value rather than replacing it; a
                // null value leaves the key removed, which Dispose relies on.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                foreach (var (key, value) in settings)
                {
                    config.AppSettings.Settings.Remove(key);
                    if (value != null)
                    {
                        config.AppSettings.Settings.Add(key, value);
                    }
                }

                // Saving modified entries writes the exe's config file, and RefreshSection makes
                // ConfigurationManager.AppSettings in this process read it again.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }

            public void Dispose()
            {
                // The three keys are removed so that later runs using the same config file start
                // without them.
                SetAppSettings(("WebPublishUrl", null), ("ResultApiUrl", null), ("TimeServers", null));
                _server.Dispose();
            }
        }
    }
}
