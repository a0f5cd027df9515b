/*
 * Exercises the updater window's view model through its command-line parsing and its download
 * step. Each test passes an immediate scheduler, so scheduled work runs inline and its results can
 * be read as soon as each call returns. The argument tests check only the Error and heading text
 * the parser leaves behind. The download test points the configured release server at a local port
 * with no listener, runs Process, and checks that the failure is reported and the window can still
 * be closed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Xunit;

namespace Privenex.Updater.UI.Tests {
    public class MainViewModelTests {
        /// <summary>
        /// Three arguments fall short of the four required ones, so the usage message is expected;
        /// four arguments with an unrecognised type give the message naming that type.
        /// </summary>
        [Theory]
        [InlineData(new[] {"Cloud", "Setup.msi", "abc"}, "Incorrect arguments - usage Update.exe ApplicationType InstallerFilename MD5 Version [releaseNoteUrl]")]
        [InlineData(new[] {"Scanner", "Setup.msi", "abc", "2.1"}, "Unknown application type Scanner")]
        public void ParseCommandLineArgs_RejectsBadArguments(string[] args, string error) {
            MainViewModel viewModel = new MainViewModel(ImmediateScheduler.Instance);
            viewModel.ParseCommandLineArgs(args);
            Assert.Equal(error, viewModel.Error);
        }

        [Fact]
        public void ParseCommandLineArgs_NamesTheApplicationRegardlessOfCase() {
            MainViewModel viewModel = new MainViewModel(ImmediateScheduler.Instance);
            // A lower-case "cloud" still resolves and leaves Error null, so the parser compares
            // the type name without regard to case.
            viewModel.ParseCommandLineArgs(new[] {"cloud", "Setup.msi", "abc", "2.1"});
            Assert.Null(viewModel.Error);
            Assert.Equal("Upgrading ObriNo", viewModel.UpgradingText);
        }

        [Fact]
        public async Task Process_LetsTheWindowBeClosed_WhenTheDownloadFails() {
            // the release server is not listening, and downloads go under the test's folder
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-ui-" + Guid.NewGuid().ToString("N"))).FullName;
            // The previous value is kept so the finally block can restore it for the other tests
            // that run in the same process.
            string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key is removed before it is added so a repeated run does not meet a duplicate;
            // RefreshSection at the end makes ConfigurationManager reread the saved file instead
            // of its cached section.
            config.AppSettings.Settings.Remove("ReleaseServerUrl");
            config.AppSettings.Settings.Add("ReleaseServerUrl", $"http://127.0.0.1:{ClosedPort()}");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            try {
                MainViewModel viewModel = new MainViewModel(ImmediateScheduler.Instance);
                viewModel.ParseCommandLineArgs(new[] {"cloud", "Setup.msi", "abc", "2.1"});

                await viewModel.Process();

                Assert.StartsWith("There was an error downloading the file", viewModel.Error);
                // Close has to stay executable after the failure, or the user could not dismiss
                // the window.
                Assert.True(viewModel.Close.CanExecute(null));
            }
            finally {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfigHome);
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; once it has been read, the listener is
        /// stopped, so at return nothing accepts connections on that port and a request to it is
        /// refused.
        /// </summary>
        private static int ClosedPort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
