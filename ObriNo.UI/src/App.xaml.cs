/*
 * Starts the WPF application as a single process instance, shows a splash window for at least six
 * seconds, and sends unhandled exceptions from the AppDomain, task scheduler and dispatcher to
 * log4net. Main registers the exception handlers first. Only if InitializeAsFirstInstance succeeds
 * does it create App, show the splash and run. OnStartup then waits out the rest of the splash
 * time and closes the splash. A configuration error whose file lies under local application data
 * deletes that file and relaunches the process with the same arguments.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Icons;
using ObriNo.UI.Shell;

namespace ObriNo.UI
{
    public partial class App : ISingleInstanceApp
    {
        /// <summary>
        /// Key passed to SingleInstance to identify this application's instance.
        /// </summary>
        private const string Unique = "B742BB4A-8045-4103-8913-399FB2987070";
        /// <summary>
        /// Shortest time the splash stays visible; the static constructor sets it to six seconds.
        /// </summary>
        private static readonly TimeSpan MinStartupTime;
        private SplashView _splash;
        private Stopwatch _splashTimer;

        static App()
        {
            // Tooltips on IconControlBase stay open for 60000 ms, one minute.
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof (IconControlBase),
                                                                 new FrameworkPropertyMetadata(60000));

            MinStartupTime = TimeSpan.FromSeconds(6);
        }

        [STAThread]
        public static void Main(String[] args)
        {
            int exitCode = 0;

            try
            {
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
                TaskScheduler.UnobservedTaskException += UnhandledTaskExceptionTrapper;

                // When this returns false, Main creates no window and exits with code 0.
                if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
                {
                    // Set before App is constructed, so no window renders before the software-only
                    // mode takes effect.
                    if (ObriNo.UI.Properties.Settings.Default.DisableHardwareAcceleration)
                    {
                        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                    }

                    var app = new App();
                    app.Dispatcher.UnhandledException += UnhandledDispatcherExceptionTrapper;

                    // The timer starts here, so time spent in InitializeComponent and before
                    // OnStartup counts toward MinStartupTime.
                    app.ShowSplash();

                    app.InitializeComponent();
                    exitCode = app.Run();

                    Console.WriteLine("App existing with code: {0}", exitCode);
                    // Reached only when Run returns normally; an exception skips this cleanup.
                    SingleInstance<App>.Cleanup();
                }
            }
            catch (ConfigurationErrorsException cex)
            {
                // Walks inner ConfigurationErrorsExceptions until one names a file, and stops at
                // the first inner exception of another type.
                String filename = cex.Filename;
                ConfigurationErrorsException iex = cex;
                while (filename == null && iex != null && iex.InnerException != null)
                {
                    iex = iex.InnerException as ConfigurationErrorsException;
                    if (iex != null)
                    {
                        filename = iex.Filename;
                    }
                }

                // Only a file under the LocalApplicationData folder is deleted; other
                // configuration files are left in place.
                if (filename != null && File.Exists(filename) &&
                    filename.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                {
                    File.Delete(filename);
                    exitCode = 3;
                }
            }
            catch (Exception e)
            {
                LogError(e, typeof (App));
            }

            // Exit code 3 means a configuration file was deleted, so the process restarts.
            // Arguments are joined with spaces, so an argument that contains a space arrives split
            // in two.
            if (exitCode == 3)
            {
                Process.Start(Environment.ProcessPath, String.Join(" ", args));
            }
        }

        private void ShowSplash()
        {
            _splashTimer = Stopwatch.StartNew();

            _splash = new SplashView();
            _splash.Show();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Example: if 2.5 s have passed, this sleeps 3.5 s on the UI thread before the
            // application continues.
            if (_splashTimer != null)
            {
                _splashTimer.Stop();
                TimeSpan timeElapsed = _splashTimer.Elapsed;

                if (timeElapsed < MinStartupTime)
                {
                    Thread.Sleep(MinStartupTime - timeElapsed);
                }
            }

            base.OnStartup(e);

            try
            {
                if (_splash != null)
                {
                    _splash.Close();
                    _splash = null;

                    // When no MainWindow is set, the first open ShellView becomes the main window.
                    if (MainWindow == null)
                    {
                        ShellView window = Windows.OfType<ShellView>().FirstOrDefault();
                        if (window != null)
                        {
                            MainWindow = window;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void UnhandledTaskExceptionTrapper(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogError(e.Exception, typeof (App));
            // Marks the exception as observed after logging, so the task exception does not
            // escalate.
            e.SetObserved();
        }

        private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            LogFatalError(e.ExceptionObject as Exception, typeof (App));

            // Pauses two seconds so the log can be written before the process exits with code 1.
            Thread.Sleep(2000);
            Environment.Exit(1);
        }

        private static void UnhandledDispatcherExceptionTrapper(object sender,
                                                                DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is left false, so the exception still propagates after it is logged.
            LogError(e.Exception, typeof (App));
        }

        private static void LogError(Exception exception, Type type)
        {
            if (exception != null)
            {
                log4net.LogManager.GetLogger(type).Error("An undndled error occurred.", exception);
            }
        }

        private static void LogFatalError(Exception exception, Type type)
        {
            if (exception != null)
            {
                log4net.LogManager.GetLogger(type).Fatal("An undndled error occurred.", exception);
            }
        }

        /// <summary>
        /// Restores a minimized main window and activates it. The arguments are not read, and the
        /// method always returns true.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<String> args)
        {
            Window window = Current.MainWindow;
            if (window != null)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
            }

            return true;
        }
    }
}
