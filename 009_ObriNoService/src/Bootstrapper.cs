using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using log4net;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;

namespace ObriNoService
{
    public class Bootstrapper
    {
        protected string ApplicationName
        {
            get
            {
                return "Timing Service";
            }
        }

        private static string GetDatabaseFilePath(ILog logger)
        {
            // Apps can override the default sqlite db file location using a file in their appdata folders called "db.config" which should have
            // a format like:
            //      dbfile=C:\sqlite\another.db3

            string fileOfflineDatabaseConfigPath = PrivenexFolders.GetAppDataPath("db.config");

            if (File.Exists(fileOfflineDatabaseConfigPath))
            {
                // Only lines with exactly one '=' count, so a value that itself contains '=' is
                // skipped. The key match ignores case, but the value is kept as written, and the
                // first matching line wins.
                var dbConfig = File.ReadAllLines(fileOfflineDatabaseConfigPath)
                                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("#")) // Ignore blanks and comments
                                .Select(x => x.Split('='))
                                .Where(x => x.Length == 2 && string.Equals(x[0], "dbfile", StringComparison.OrdinalIgnoreCase))
                                .Select(x => x[1])
                                .FirstOrDefault();

                // A missing or blank dbfile entry, or an override naming a file that does not
                // exist, falls through to the standard location below, so a bad override never
                // stops start-up.
                if (!string.IsNullOrWhiteSpace(dbConfig))
                {
                    if (File.Exists(dbConfig))
                    {
                        logger.Info("Using db override " + dbConfig);
                        return dbConfig;
                    }

                    logger.Warn("db override " + dbConfig + " not found!");
                }
                else
                {
                    logger.Info("Ignoring db override - no override found in file");
                }
            }

            // Just use the "standard" database location supporting a possible override existing in the appSettings
            var fileOfflineDatabasePath = PrivenexFolders.GetDbPath("timing.db3", ConfigurationManager.AppSettings["DBPath"]);
            logger.Info("Using db " + fileOfflineDatabasePath);
            return fileOfflineDatabasePath;
        }

        private void SetupChronelecConnection(IWindsorContainer container)
        {
            try
            {
                var chronelecPath = PrivenexFolders.GetAppDataPath("chronelec.dat");
                if (File.Exists(chronelecPath))
                {
                    var chronelecSettings = ChronelecSettings.Load(chronelecPath);
                    // The match is exact and case-sensitive, so any other value, including "UDP"
                    // or an empty one, selects the serial connection.
                    if (chronelecSettings.ConnectionType == "udp")
                    {
                        var serverAddress = chronelecSettings.IpAddress;
                        var serverPort = chronelecSettings.Port;
                        // Without a LocalPort in the settings, the UDP link binds local port 2008.
                        var localPort = chronelecSettings.LocalPort ?? 2008;
                        var disableAck = chronelecSettings.DisableAck;
                        LogInfo("Registering udp connection");
                        // The UDP connection is registered as a singleton, so every consumer
                        // shares one socket. The serial registration below sets no lifestyle, so
                        // it gets the container's default.
                        container.Register(
                            Component
                                .For<ChronelecDecoderConnectionBase>()
                                .ImplementedBy<ChronelecDecoderUdpConnection>()
                                .DependsOn(
                                    Dependency.OnValue("timeSyncMode", chronelecSettings.TimeSyncMode),
                                    Dependency.OnValue("serverAddress", IPAddress.Parse(serverAddress)),
                                    Dependency.OnValue("serverPort", serverPort),
                                    Dependency.OnValue("localPort", localPort),
                                    Dependency.OnValue("disableAck", disableAck))
                                .LifeStyle.Singleton
                                );
                    }
                    else
                    {
                        LogInfo("Registering serial connection");
                        container.Register(
                            Component
                                .For<ChronelecDecoderConnectionBase>()
                                .ImplementedBy<ChronelecDecoderSerialConnection>()
                                .DependsOn(
                                    Dependency.OnValue("timeSyncMode", chronelecSettings.TimeSyncMode),
                                    Dependency.OnValue("port", chronelecSettings.ComPort),
                                    Dependency.OnValue("disableAck", chronelecSettings.DisableAck))
                        );
                    }

                    // The proxy is only registered when chronelec.dat exists, so anything that
                    // depends on it only resolves with that file present.
                    LogInfo("Registering chronelec decoder proxy");
                    container.Register(
                        Component
                            .For<ChronelecDecoderProxy>()
                            .ImplementedBy<ChronelecDecoderProxy>()
                            .LifeStyle.Transient);
                }
                else
                {
                    LogInfo("No Chronelec config found");
                }
            }
            catch (Exception ex)
            {
                // Errors loading the decoder config are logged and swallowed, so start-up
                // continues without a decoder link.
                LogError("An error occurred loading Chronelec config", ex);
            }
        }

        /// <summary>
        /// Loggers are looked up per call using the runtime type, so a subclass logs under its own
        /// name.
        /// </summary>
        private void LogInfo(string message)
        {
            var logger = LogManager.GetLogger(GetType());
            logger.Info(message);
        }
        private void LogError(string message, Exception exception)
        {
            // A failure inside logging must not replace or mask the error that is being reported.
            try
            {
                var logger = LogManager.GetLogger(GetType());
                logger.Error(message, exception);
            }
            catch (Exception)
            {
                // Ignore logging error
            }
        }

        private bool UseLegacyeFlag()
        {
            var path = PrivenexFolders.GetAppDataPath("useCP5250eFlag");
            return File.Exists(path);
        }
        /// <summary>
        /// Supplies any constructor dependency assignable to ILogger with a logger named after the
        /// component's first service type.
        /// </summary>
        public class LoggerResolver : ISubDependencyResolver
        {
            public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
            {
                return typeof(ILogger).IsAssignableFrom(dependency.TargetType);
            }

            public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
            {
                // FirstOrDefault yields null if the model lists no services, and that null is
                // passed straight to LoggerFor.
                return Log4NetLogger.LoggerFor(model.Services.FirstOrDefault());
            }
        }
    }
}
