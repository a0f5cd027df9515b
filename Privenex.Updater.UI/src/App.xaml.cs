using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Threading;

namespace Privenex.Updater.UI {
    /// <summary>
    /// Starts the updater: parses the command line given by UpdateProcessor.InstallUpdate, shows
    /// the main window and runs the update.
    /// </summary>
    public partial class App : Application {
        private async void OnStartup(object sender, StartupEventArgs e) {
            // Progress and completion are observed on the UI dispatcher.
            MainViewModel viewModel = new MainViewModel(new SynchronizationContextScheduler(new DispatcherSynchronizationContext(Dispatcher)));
            try {
                viewModel.ParseCommandLineArgs(e.Args);
            }
            catch (ElevationRequiredException) {
                // Windows Installer needs an elevated process: run the updater again as
                // administrator with the same arguments.
                try {
                    System.Diagnostics.Process.Start(new ProcessStartInfo(Environment.ProcessPath, string.Join(" ", e.Args.Select(a => $"\"{a}\""))) {UseShellExecute = true, Verb = "runas"});
                    Shutdown(0);
                    return;
                }
                catch (Win32Exception x) {
                    viewModel.Error = $"Admin privileges are required: {x.Message}";
                }
            }
            MainWindow = new MainWindow {DataContext = viewModel};
            MainWindow.Show();
            if (string.IsNullOrWhiteSpace(viewModel.Error)) {
                await viewModel.Process();
            }
            else {
                // Nothing to run: let the window be closed.
                viewModel.IsComplete = true;
            }
        }
    }
}
