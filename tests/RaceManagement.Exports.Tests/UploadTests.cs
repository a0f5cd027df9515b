/*
 * Integration tests for the result upload path, each driving a real ResultApiClient against a
 * local FolderResultServer and then reading back the request body and headers files the server
 * leaves in its folder. xUnit builds a new instance for each test, so every test gets its own
 * folder, port and server, which Dispose stops and removes. Upload builds the client over a
 * RaceDatabase, runs UploadResults for event code SC24, and returns the outcome with every
 * progress state in the order it was reported.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Timing.Engine.Model;
using ResultServer;
using Xunit;

namespace RaceManagement.Exports.Tests
{
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps parallel or leftover runs from sharing request
        /// files.
        /// </summary>
        private readonly string _serverFolder = Path.Combine(Path.GetTempPath(), $"result-server-{Guid.NewGuid():N}");
        private readonly int _port = FreePort();
        private readonly FolderResultServer _server;

        public UploadTests()
        {
            _server = new FolderResultServer($"http://127.0.0.1:{_port}/", _serverFolder);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_serverFolder, true);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port, which is read back from
        /// the bound endpoint before the listener is stopped so the server can take it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<(UploadResult Result, List<ResultUploadState> States)> Upload(RaceDatabase db)
        {
            var states = new List<ResultUploadState>();
            // Settings are loaded from the test database through a stateless session and then
            // shared by the TKZ upload client and the API client.
            var settings = new TimingSettings(db.Factory.OpenStatelessSession());
            settings.Load();
            var logger = NullLogger.Instance;
            using var client = new ResultApiClient(db.OpenReadOnly(), logger, new UkartApiClient(logger),
                new TkzFileUploadClient(db.OpenReadOnly(), settings, logger), settings);

            // The callback appends each reported state, so the list keeps the exact order and
            // count of progress reports; the message text is dropped.
            var result = await client.UploadResults(db.EventId, "SC24", null, false, false, (state, message) => states.Add(state));
            return (result, states);
        }

        [Fact]
        public async Task Results_are_posted_to_the_promoters_results_site()
        {
            using var db = new RaceDatabase($"http://127.0.0.1:{_port}/");

            var (result, states) = await Upload(db);

            Assert.True(result.Success, result.ErrorMessage);
            // The expected sequence has exactly two states, so an extra or missing progress report
            // fails the test.
            Assert.Equal(new[] { ResultUploadState.Compiling, ResultUploadState.Uploaded }, states);
            var upload = JObject.Parse(File.ReadAllText(Path.Combine(_serverFolder, "0001-api_v2_uploads.json")));
            Assert.Equal("SC24", (string)upload["event_code"]);
            Assert.Equal(7, (int)upload["timing_system_id"]);
            Assert.True((bool)upload["event_complete"]);
            var results = upload["sessions"][0]["results"];
            // Only rows flagged as finishers are compared, and their positions must come out as 1
            // then 2 in the posted order.
            Assert.Equal(new[] { 1, 2 }, results.Where(r => (bool)r["finisher"]).Select(r => (int)r["p"]));
            Assert.Contains("Authorization: Token token=secret", File.ReadAllText(Path.Combine(_serverFolder, "0001-api_v2_uploads.headers.txt")));
        }

        [Fact]
        public async Task Each_tyre_run_closes_at_the_laps_run_before_the_next_type()
        {
            using var db = new RaceDatabase($"http://127.0.0.1:{_port}/");
            using (var session = db.Factory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                // Ann: the formation crossing and laps 1 and 2 on primes, lap 3 on options
                var passings = session.Query<RaceManagement.Core.Model.Passing>().Where(p => p.Transponder == 7).OrderBy(p => p.Time).ToList();
                // Passings are ordered by time, so only the latest one is marked Option and every
                // earlier crossing for transponder 7 is marked Prime.
                passings.ForEach(p => p.TyreType = p == passings.Last() ? TyreType.Option : TyreType.Prime);
                tx.Commit();
            }

            await Upload(db);

            var upload = JObject.Parse(File.ReadAllText(Path.Combine(_serverFolder, "0001-api_v2_uploads.json")));
            var ann = upload["sessions"][0]["results"].Single(r => (int)r["p"] == 1);
            Assert.Equal(new[] { "P", "O" }, ann["ty"].Select(t => (string)t["t"]));
            // Each tyre entry's l is the last lap of that run: the prime run covers laps 1 and 2,
            // so it closes at 2, and the option lap closes at 3.
            Assert.Equal(new[] { 2, 3 }, ann["ty"].Select(t => (int)t["l"]));
        }

        [Fact]
        public async Task The_tkz_export_is_put_in_its_s3_bucket_under_the_events_key()
        {
            using var db = new RaceDatabase($"http://127.0.0.1:{_port}/");
            // The S3 endpoint is read from appSettings, so it is written to the executable's
            // config and the section is refreshed to point TKZ uploads at this test's server.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("TkzS3ServiceUrl");
            config.AppSettings.Settings.Add("TkzS3ServiceUrl", $"http://127.0.0.1:{_port}/");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            var settings = new TimingSettings(db.Factory.OpenStatelessSession());
            settings.Load();
            settings.EnableTkzExport = true;
            settings.TkzBucketName = "tkz/results";
            settings.TkzAccessKey = "key";
            settings.TkzSecret = "secret";

            var (result, states) = await Upload(db);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(ResultUploadState.TkzUploaded, states.Last());
            // The TKZ request is the second one the server receives, after the results API post.
            var headers = File.ReadAllText(Path.Combine(_serverFolder, "0002-tkz_results_2024_3_Spring_20Cup.headers.txt"));
            Assert.StartsWith("PUT /tkz/results/2024-3-Spring%20Cup.json", headers);
            // A Signature V4 Authorization header names the access key as the first part of its
            // credential scope, followed by a slash.
            Assert.Contains("Credential=key/", headers);
            var events = JToken.Parse(File.ReadAllText(Path.Combine(_serverFolder, "0002-tkz_results_2024_3_Spring_20Cup.json")));
            Assert.NotEmpty(events);
        }

        [Fact]
        public async Task An_unreachable_results_site_gives_a_failed_result_with_the_reason()
        {
            // Stopping the server first leaves nothing listening on the port, so the post cannot
            // connect.
            _server.Dispose();
            using var db = new RaceDatabase($"http://127.0.0.1:{_port}/");

            var (result, states) = await Upload(db);

            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
            Assert.Equal(ResultUploadState.Failed, states.Last());
        }
    }
}
