using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace ObriNoService
{
    /// <summary>
    /// Starts the timing service: builds the container over its database, starts the timing
    /// server where the settings say (ListenAddress, ListenPort) and runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ConfigureLogging();

            var bootstrapper = new Bootstrapper();
            using (var container = bootstrapper.CreateContainer())
            {
                var ip = ConfigurationManager.AppSettings["ListenAddress"] ?? "127.0.0.1";
                var port = int.TryParse(ConfigurationManager.AppSettings["ListenPort"], out var p) ? p : 2012;
                var server = bootstrapper.StartServer(container, ip, port);
                if (server == null)
                {
                    return 1;
                }

                using (var stopped = new ManualResetEventSlim())
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                       {
                           // The process stays up until Main has stopped the server.
                           context.Cancel = true;
                           stopped.Set();
                       }))
                {
                    Console.CancelKeyPress += (s, e) =>
                    {
                        e.Cancel = true;
                        stopped.Set();
                    };

                    stopped.Wait();
                }

                server.Stop();
            }

            return 0;
        }

        /// <summary>
        /// Logs to the console at the level the LogLevel setting names (Info when it is not set).
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            var appender = new ConsoleAppender { Layout = layout };
            appender.ActivateOptions();

            var repository = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(typeof(Program).Assembly);
            BasicConfigurator.Configure(repository, appender);
            repository.Root.Level = repository.LevelMap[ConfigurationManager.AppSettings["LogLevel"] ?? "INFO"] ?? log4net.Core.Level.Info;
        }
    }
}
