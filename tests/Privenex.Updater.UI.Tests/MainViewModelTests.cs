using System.Reactive.Concurrency;
using Xunit;

namespace Privenex.Updater.UI.Tests {
    public class MainViewModelTests {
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
            viewModel.ParseCommandLineArgs(new[] {"cloud", "Setup.msi", "abc", "2.1"});
            Assert.Null(viewModel.Error);
            Assert.Equal("Upgrading ObriNo", viewModel.UpgradingText);
        }
    }
}
