/*
 * Tests how UpdateProcessor picks and downloads a release. It is run against a FolderReleaseServer
 * that serves a temp folder holding releases.json and one installer, on a free loopback port
 * written into the app config as ReleaseServerUrl. XDG_CONFIG_HOME is pointed into the same temp
 * root so downloads land there. Dispose restores that variable and deletes the root. Each test
 * writes the release list with a chosen checksum, runs CheckForUpdates, and then checks what
 * UpdateAvailable and IsReleaseAvailable report.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObriNo.Core.Infrastructure.Logging;
using ReleaseServer;
using Xunit;

namespace Privenex.Updater.Tests
{
    public class UpdateProcessorTests : IDisposable
    {
        /// <summary>
        /// The installer's contents; the first test hashes these same bytes to get the checksum it
        /// expects.
        /// </summary>
        private static readonly byte[] Installer = { 1, 2, 3, 4, 5 };
        /// <summary>
        /// A new folder for each test instance, holding both the served files and the app data.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly string _serverFolder;
        private readonly FolderReleaseServer _server;
        /// <summary>
        /// Saved so Dispose can put the variable back after the test.
        /// </summary>
        private readonly string _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public UpdateProcessorTests()
        {
            _serverFolder = Directory.CreateDirectory(Path.Combine(_root, "server")).FullName;
            // downloads go to app data, which is kept under the test's folder
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "appdata")).FullName);

            var port = FreePort();
            _server = new FolderReleaseServer($"http://127.0.0.1:{port}/", _serverFolder);
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("ReleaseServerUrl");
            config.AppSettings.Settings.Add("ReleaseServerUrl", $"http://127.0.0.1:{port}");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            // Recursive, so it also removes the served files and any downloaded installer.
            Directory.Delete(_root, true);
        }

        private void ServeReleases(string md5)
        {
            // Only the 1.0.10 installer exists on the server, so the test can pass only if that
            // release is the one chosen.
            File.WriteAllBytes(Path.Combine(_serverFolder, "ObriNo-1.0.10.msi"), Installer);
            // Each other entry is ruled out by a single rule: 1.0.9 is older, 1.2.0 is a
            // prerelease, 1.1.0 is archived, 1.3.0 is not public and 2.0.0 is the Cloud
            // application type. That leaves 1.0.10 as the newest eligible release.
            var releases = new[]
            {
                new Release { Version = "1.0.9", Filename = "ObriNo-1.0.9.msi", Public = true },
                new Release { Version = "1.0.10", Filename = "ObriNo-1.0.10.msi", Md5 = md5, Public = true },
                new Release { Version = "1.2.0", Filename = "ObriNo-1.2.0.msi", Public = true, Prerelease = true },
                new Release { Version = "1.1.0", Filename = "ObriNo-1.1.0.msi", Public = true, Archived = true },
                new Release { Version = "1.3.0", Filename = "ObriNo-1.3.0.msi", Public = false },
                new Release { Version = "2.0.0", Filename = "Cloud-2.0.0.msi", Public = true, SoftwareType = ApplicationType.Cloud }
            };
            File.WriteAllText(Path.Combine(_serverFolder, "releases.json"), JsonConvert.SerializeObject(releases));
        }

        [Fact]
        public async Task Picks_and_downloads_the_newest_public_release_that_is_neither_prerelease_nor_archived()
        {
            // Convert.ToHexString gives the MD5 of the installer bytes as 32 uppercase hex digits.
            ServeReleases(Convert.ToHexString(MD5.HashData(Installer)));
            var processor = new UpdateProcessor(ApplicationType.TimingUi, NullLogger.Instance);

            await processor.CheckForUpdates(false);

            // FirstAsync finishes here only if UpdateAvailable yields a value when subscribed,
            // since CheckForUpdates has already completed.
            var announced = await processor.UpdateAvailable.FirstAsync();
            Assert.Equal("1.0.10", announced.Version);
            // The processor must report the downloaded installer as ready, and it must be the same
            // release that was announced.
            var (ready, release) = processor.IsReleaseAvailable();
            Assert.True(ready);
            Assert.Equal("1.0.10", release.Version);
        }

        [Fact]
        public async Task A_download_that_does_not_match_its_checksum_is_not_announced()
        {
            // The checksum given here is expected not to match the downloaded installer.
            ServeReleases("00000000000000000000000000000000");
            var processor = new UpdateProcessor(ApplicationType.TimingUi, NullLogger.Instance);

            // The mismatch must surface as InvalidDataException from CheckForUpdates itself.
            await Assert.ThrowsAsync<InvalidDataException>(() => processor.CheckForUpdates(false));

            // After the failure, UpdateAvailable must give null and IsReleaseAvailable must report
            // that no release is ready.
            Assert.Null(await processor.UpdateAvailable.FirstAsync());
            Assert.False(processor.IsReleaseAvailable().Item1);
        }

        private static int FreePort()
        {
            // Same as in the licence tests: the OS picks a free port, which is released so the
            // release server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
