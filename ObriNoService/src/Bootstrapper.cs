/*
 * Builds the Castle Windsor container the timing service runs from and starts the timing server
 * over it. CreateContainer first picks the SQLite file (a dbfile line in db.config in the app data
 * folder, else the standard location). It builds the NHibernate session factory and fills empty
 * lookup tables and displays, then registers the service's components and the command
 * implementations, and last adds Chronelec decoder components when chronelec.dat exists. The
 * container is made the current service locator before anything is registered. StartServer needs a
 * container from CreateContainer, because it resolves the IServiceLocator registered there. Marker
 * files in the app data folder (db.config, useCP5250eFlag, chronelec.dat) change what is built at
 * startup.
 */
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;
using ObriNo.Reports.PrintProcessing;
using ObriNoService.Command;
using ObriNoService.Command.Decoder;
using ObriNoService.Displays;
using ObriNoService.Displays.RMonitor;
using ObriNoService.Displays.SafetyLights;
using ObriNoService.Integrations.Import;
using ObriNoService.Integrations.Import.BookNow;
using ObriNoService.Integrations.Import.Privenex.Ams;
using ObriNoService.Integrations.Import.Privenex.Jalnotia;
using ObriNoService.Integrations.Import.Privenex.StandardApi;
using ObriNoService.Integrations.Import.Valbeto;
using ObriNoService.Integrations.IncidentManagement;
using Castle.Core;
using Privenex.Licencing;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using log4net;
using NHibernate;
using Log4NetLogger = ObriNo.Core.Infrastructure.Logging.Log4NetLogger;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Exports;
using RaceManagement.Timing.Engine;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using RaceManagement.Timing.Engine.Interface.LapSnapper;
using RaceManagement.Timing.Engine.Interface.Microgate;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2;
using RaceManagement.Timing.Engine.Interface.MyLaps.X2;
using RaceManagement.Timing.Engine.LedSynergy;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.Notification;
using RaceManagement.Timing.Engine.SafetyLights;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;

namespace ObriNoService
{
    /// <summary>
    /// Holds no state of its own; every call reads the file system and settings afresh, so two
    /// containers built in one process each re-run the database checks and replace the current
    /// service locator.
    /// </summary>
    public class Bootstrapper
    {
        /// <summary>
        /// Used as the prefix of the startup log lines and as the logger name when an ILogger is
        /// resolved without a "loggerName" argument.
        /// </summary>
        protected string ApplicationName
        {
            get
            {
                return "Timing Service";
            }
        }

        /// <summary>
        /// Builds the container over the database the settings name (see GetDatabaseFilePath).
        /// </summary>
        public IWindsorContainer CreateContainer()
        {
            // The path lookup logs through a log4net logger named after the runtime type, so a
            // subclass logs under its own name.
            return CreateContainer(GetDatabaseFilePath(LogManager.GetLogger(GetType())));
        }

        /// <summary>
        /// Builds the container the service runs from, over the given SQLite database file, which
        /// is created (with its schema) when it does not exist. The container also becomes the
        /// current service locator, which the commands resolve their work from.
        /// </summary>
        public IWindsorContainer CreateContainer(string databaseFilePath)
        {
            // Logged before the container exists, so it goes straight to log4net rather than
            // through ILogger.
            LogInfo(ApplicationName + " starting, database " + databaseFilePath);

            var container = new WindsorContainer();
            // LoggerResolver gives each component's ILogger dependency a logger named after that
            // component's first service type, instead of the single ApplicationName logger.
            container.Kernel.Resolver.AddSubResolver(new LoggerResolver());
            // CollectionResolver lets an array or collection dependency receive every registered
            // implementation; this matters for the six IEventSourceClient registrations below,
            // where a plain single dependency would get only the first one registered.
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel));

            // One locator instance wraps this container; the lambda hands back that same instance
            // on every call, and it is also registered below so components can take it as a
            // dependency.
            var serviceLocator = new WindsorServiceLocator(container);
            // Done before registration so anything that consults the current locator while the
            // container is still being filled already finds this one; a later CreateContainer call
            // replaces it.
            ServiceLocator.SetCurrentServiceLocator(() => serviceLocator);

            // The arguments are evaluated before any registration takes place. The session factory
            // is built and then seeded from the inside out (session types, then reference data,
            // then displays), so a new database is fully populated before any session can be
            // resolved. A failure while building or seeding throws out of CreateContainer. The
            // final assembly scan registers every ICommandImpl<,> class of this assembly under its
            // own class type, transient, so each command request gets fresh work objects.
            container.Register(
                Component.For<IWindsorContainer>().Instance(container),
                Component.For<IServiceLocator>().Instance(serviceLocator),
                // A logger resolved on its own is named by the "loggerName" argument when one is given.
                Component.For<ILogger>()
                    .UsingFactoryMethod((kernel, model, context) => Log4NetLogger.LoggerFor(
                        context.HasAdditionalArguments && context.AdditionalArguments.Contains("loggerName")
                            ? (string)context.AdditionalArguments["loggerName"]
                            : ApplicationName))
                    .LifestyleTransient(),

                // Database: one session factory; sessions are opened per resolve and closed when released.
                Component.For<ISessionFactory>().Instance(SeedDisplays(SeedReferenceData(SeedSessionTypes(SessionFactoryBuilder.Build(databaseFilePath))))),
                Component.For<ISession>().UsingFactoryMethod(kernel => kernel.Resolve<ISessionFactory>().OpenSession()).LifestyleTransient(),
                Component.For<IStatelessSession>().UsingFactoryMethod(kernel => kernel.Resolve<ISessionFactory>().OpenStatelessSession()).LifestyleTransient(),
                Component.For<IReadOnlySession>().ImplementedBy<ReadOnlySession>().LifestyleTransient(),
                Component.For<ITemplateRepository>().ImplementedBy<TemplateRepository>().LifestyleSingleton(),
                Component.For<IDbScriptRunner>().ImplementedBy<SqLiteDbScriptRunner>()
                    .DependsOn(
                        Dependency.OnValue("dbFileName", databaseFilePath),
                        Dependency.OnValue("dbScriptsRoot", Path.Combine(AppContext.BaseDirectory, "DbScripts")),
                        Dependency.OnValue("utcDates", false))
                    .LifestyleSingleton(),

                Component.For<IMessenger>().ImplementedBy<ReactiveMessenger>().LifestyleSingleton(),
                Component.For<IInstrumentation>().ImplementedBy<Instrumentation>().LifestyleSingleton(),
                Component.For<ISystemTime>().ImplementedBy<SystemTime>().LifestyleSingleton(),
                Component.For<ICurrentTime>().ImplementedBy<CurrentTime>().LifestyleSingleton(),
                Component.For<IPrintProcessor>().ImplementedBy<PdfPrintProcessor>().LifestyleSingleton(),

                // Timing engine and its devices.
                Component.For<ITimingSettings>().ImplementedBy<TimingSettings>().LifestyleSingleton(),
                Component.For<ITimingDevices>().ImplementedBy<TimingDevices>().LifestyleSingleton(),
                Component.For<ISessionTimer>().ImplementedBy<SessionTimer>().LifestyleSingleton(),
                Component.For<ITimingEngine>().ImplementedBy<TimingEngine>().LifestyleSingleton(),
                Component.For<RaceManagement.Timing.Engine.Interface.ISerialPort>()
                    .ImplementedBy<RaceManagement.Timing.Engine.Interface.SerialPortWrapper>().LifestyleTransient(),
                Component.For<IX2Connection>().ImplementedBy<X2Connection>().LifestyleSingleton(),
                Component.For<X2DecoderProxy>().LifestyleTransient(),
                Component.For<Tranx2SerialDecoderProxy>().LifestyleTransient(),
                Component.For<LapSnapperDecoder>().LifestyleTransient(),
                Component.For<NetScan>().LifestyleTransient(),
                Component.For<Rei2Photocell>().LifestyleTransient(),
                Component.For<ISafetyLightService>().ImplementedBy<SafetyLightService>().LifestyleSingleton(),
                Component.For<ISimulatorHandler>().ImplementedBy<SimulatorHandler>().LifestyleSingleton(),

                // Driver notifications go to the e-flag panel, or to the older CP5200 panel when the
                // useCP5250eFlag file is present.
                UseLegacyEflag()
                    ? Component.For<IDriverNotificationDisplay>().ImplementedBy<LedSynergyCp5200NotificationDisplay>().LifestyleSingleton()
                    : Component.For<IDriverNotificationDisplay>().ImplementedBy<PrivenexEFlagNotificationDisplay>().LifestyleSingleton(),
                Component.For<INotificationService>().ImplementedBy<NotificationService>().LifestyleSingleton(),

                // Displays.
                Component.For<IDisplayManager>().ImplementedBy<DisplayManager>()
                    .DependsOn(Dependency.OnValue("useLegacyEflag", UseLegacyEflag()))
                    .LifestyleSingleton(),
                Component.For<Displays.ISerialPort>().ImplementedBy<Displays.SerialPortWrapper>().LifestyleTransient(),
                Component.For<ISingleLineLedDisplay>().ImplementedBy<SingleLineLedDisplay>().LifestyleTransient(),
                Component.For<IMultiLineLedDisplay>().ImplementedBy<MultilineLedDisplay>().LifestyleTransient(),
                Component.For<ISafetyLightsDisplay>().ImplementedBy<SafetyLightsPanel>().LifestyleTransient(),
                Component.For<RmonitorServer>().LifestyleTransient(),
                Component.For<IResultsWebPublisher>().ImplementedBy<ResultsWebPublisher>().LifestyleTransient(),
                Component.For<IWebPublisherDisplay>().ImplementedBy<ResultsWebPublisherDisplay>().LifestyleTransient(),

                // The timing licence, read from the same files as the timing client's.
                Component.For<ILicense>().ImplementedBy<RhinoLicense>()
                    .DependsOn(
                        Dependency.OnValue("legacyFileName", "license.xml"),
                        Dependency.OnValue("fileName", "timinglicence.dat"),
                        Dependency.OnValue("licenceType", LicenceType.Timing))
                    .LifestyleSingleton(),

                // Exports and publishing.
                Component.For<IResultPublisher>().ImplementedBy<ResultPublisher>().LifestyleSingleton(),
                Component.For<IClientAdminClient>().ImplementedBy<ClientAdminClient>().LifestyleSingleton(),
                Component.For<IResultApiClient>().ImplementedBy<ResultApiClient>().LifestyleTransient(),
                Component.For<UkartApiClient>().LifestyleTransient(),
                Component.For<TkzFileUploadClient>().LifestyleTransient(),

                // Imports from booking systems and incident management.
                Component.For<IEventSourceClient>().ImplementedBy<PrivenexJalnotiaEventSourceClient>().LifestyleSingleton(),
                Component.For<IEventSourceClient>().ImplementedBy<PrivenexAmsEventSourceClient>().LifestyleSingleton(),
                Component.For<IEventSourceClient>().ImplementedBy<PrivenexStandardApiEventSourceClient>().LifestyleSingleton(),
                Component.For<IEventSourceClient>().ImplementedBy<BookNowEventSourceClient>().LifestyleSingleton(),
                Component.For<IEventSourceClient>().ImplementedBy<ValbetoParkEventSourceClient>().LifestyleSingleton(),
                Component.For<IEventSourceClient>().ImplementedBy<NoEventSourceClient>().LifestyleSingleton(),
                Component.For<IImportClient>().ImplementedBy<ImportClient>().LifestyleSingleton(),
                Component.For<IImportClientListener>().ImplementedBy<ImportClientListener>().LifestyleSingleton(),
                Component.For<IIncidentManagementClient>().ImplementedBy<IncidentManagementClient>().LifestyleSingleton(),

                // The service's own background work.
                Component.For<ITimingEngineSubscriptions>().ImplementedBy<TimingEngineSubscriptions>().LifestyleSingleton(),
                Component.For<IGridProcessor>().ImplementedBy<GridProcessor>().LifestyleSingleton(),
                Component.For<IChampTableProcessor>().ImplementedBy<ChampTableProcessor>().LifestyleSingleton(),
                Component.For<KartAssignmentHandler>().LifestyleSingleton(),
                Component.For<MasterComputerMonitor>().LifestyleSingleton(),

                // The work behind each command, one per request.
                Classes.FromAssemblyContaining<Bootstrapper>()
                    .BasedOn(typeof(ICommandImpl<,>))
                    .WithServiceSelf()
                    .LifestyleTransient());

            // Runs after the main registration and catches its own errors, so a bad Chronelec
            // config never stops the container from being returned; only the Chronelec components
            // are then missing.
            SetupChronelecConnection(container);

            return container;
        }

        /// <summary>
        /// Sets up the timing server on the given address and port and starts it; the commands are
        /// those of this assembly. Returns null when it could not start.
        /// </summary>
        public TimingServer StartServer(IWindsorContainer container, string ip, int port)
        {
            // The server gets the locator rather than the container and finds the commands through
            // it.
            var server = new TimingServer(container.Resolve<IServiceLocator>());
            // Start is only attempted when Setup succeeds, because the || short-circuits. Either
            // failure gives null, so callers must check the result before using it.
            if (!server.Setup(ip, port) || !server.Start())
            {
                // There is no exception object here, only the failed boolean, so null is passed
                // and LogError's own guard keeps any logging failure from surfacing.
                LogError("Unable to start the timing server on " + ip + ":" + port, null);
                return null;
            }

            // The address and port are logged as given; nothing here checks that ip is a valid
            // address beyond what Setup does.
            LogInfo(ApplicationName + " listening on ws://" + ip + ":" + port + "/");
            return server;
        }

        /// <summary>
        /// Chooses the database file in two steps. First it looks for a dbfile=&lt;path&gt; line in
        /// db.config, used only when that path exists. Otherwise it uses the standard location. For
        /// example, a db.config holding "# test" and "dbfile=D:\t.db3" returns D:\t.db3 if that
        /// file exists, and otherwise logs a warning and falls back.
        /// </summary>
        private static string GetDatabaseFilePath(ILog logger)
        {
            // Apps can override the default sqlite db file location using a file in their appdata folders called "db.config" which should have
            // a format like:
            //      dbfile=C:\sqlite\another.db3

            string fileOfflineDatabaseConfigPath = PrivenexFolders.GetAppDataPath("db.config");

            // Without db.config nothing is logged here and the standard location is used directly.
            if (File.Exists(fileOfflineDatabaseConfigPath))
            {
                // Splitting on '=' must give exactly two parts, so a path containing '=' is
                // skipped. The key is matched case-insensitively but not trimmed, so " dbfile" or
                // "dbfile =" never match. A line is treated as a comment only when '#' is its very
                // first character. The first matching line wins.
                var dbConfig = File.ReadAllLines(fileOfflineDatabaseConfigPath)
                                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("#")) // Ignore blanks and comments
                                .Select(x => x.Split('='))
                                .Where(x => x.Length == 2 && string.Equals(x[0], "dbfile", StringComparison.OrdinalIgnoreCase))
                                .Select(x => x[1])
                                .FirstOrDefault();

                // A file with no usable dbfile line (empty, only comments, or only other keys)
                // lands in the else branch and falls through to the default.
                if (!string.IsNullOrWhiteSpace(dbConfig))
                {
                    // The override must already exist; this path is never created from scratch,
                    // unlike the default database.
                    if (File.Exists(dbConfig))
                    {
                        logger.Info("Using db override " + dbConfig);
                        return dbConfig;
                    }

                    // A missing override is not fatal: after the warning, control falls through to
                    // the standard location.
                    logger.Warn("db override " + dbConfig + " not found!");
                }
                else
                {
                    logger.Info("Ignoring db override - no override found in file");
                }
            }

            // Just use the "standard" database location supporting a possible override existing in the appSettings
            var fileOfflineDatabasePath = PrivenexFolders.GetDbPath("timing.db3", ConfigurationManager.AppSettings["DBPath"]);
            // The default comes from GetDbPath with the name timing.db3 and the DBPath app
            // setting, which is null when that key is absent; it is returned whether or not the
            // file exists yet.
            logger.Info("Using db " + fileOfflineDatabasePath);
            return fileOfflineDatabasePath;
        }

        /// <summary>
        /// A new database gets the session types the code looks up by id (SessionTypeEnum):
        /// practice and qualifying are ranked by best lap, race, heat and final by laps and race time.
        /// </summary>
        private static ISessionFactory SeedSessionTypes(ISessionFactory sessionFactory)
        {
            // The read and any inserts share one transaction, so a failing insert rolls back every
            // session type rather than leaving some of them.
            using (var session = sessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                // Only an entirely empty table is filled; if even one session type exists, none
                // are added or corrected.
                if (session.QueryOver<SessionTypeBase>().RowCount() == 0)
                {
                    // Qualifying reuses the Practice class and Heat and Final reuse Race, so they
                    // differ only in id, name and code. Inserted by raw SQL so each row keeps the
                    // fixed SessionTypeEnum id rather than one the mapping would generate.
                    var sessionTypes = new[]
                    {
                        (Id: SessionTypeEnum.Practice, Type: typeof(Practice), Name: "Practice", Code: "PR"),
                        (Id: SessionTypeEnum.Qualifying, Type: typeof(Practice), Name: "Qualifying", Code: "Q"),
                        (Id: SessionTypeEnum.TimedRace, Type: typeof(Race), Name: "Race", Code: "R"),
                        (Id: SessionTypeEnum.Heat, Type: typeof(Race), Name: "Heat", Code: "H"),
                        (Id: SessionTypeEnum.Final, Type: typeof(Race), Name: "Final", Code: "F")
                    };
                    // Order follows the array: Practice 1, Qualifying 2, Race 3, Heat 4, Final 5.
                    short order = 1;
                    foreach (var sessionType in sessionTypes)
                    {
                        // The discriminator column holds the class's full name, which NHibernate
                        // uses to load each row as the right subclass. Order is quoted because
                        // ORDER is an SQL keyword.
                        session.CreateSQLQuery("insert into SessionTypeBase (Id, discriminator, Name, \"Order\", Code) values (:id, :discriminator, :name, :order, :code)")
                            .SetParameter("id", sessionType.Id)
                            .SetParameter("discriminator", sessionType.Type.FullName)
                            .SetParameter("name", sessionType.Name)
                            .SetParameter("order", order++)
                            .SetParameter("code", sessionType.Code)
                            .ExecuteUpdate();
                    }
                }

                // Commits even when nothing was inserted, which just ends the read-only
                // transaction.
                tx.Commit();
            }

            // Returned as passed, so the seed steps can be chained inside the Register call.
            return sessionFactory;
        }

        /// <summary>
        /// A new database gets the grid types, grid tiebreaks, merge types, merge tiebreaks and
        /// penalty types the code looks up by id: grid types 1 (best laptime), 2/3 (points high-low,
        /// low-high) and 5 (merge result); grid tiebreaks by RaceManagement.Core.Model.Tiebreaks.Tiebreak;
        /// merge types by RaceManagement.Core.Model.MergeTypes.MergeType; penalty types 6 (exclusion)
        /// and 9 (disqualification) as ExcludeFromMeeting takes them. A table that has rows is left as it is.
        /// </summary>
        private static ISessionFactory SeedReferenceData(ISessionFactory sessionFactory)
        {
            // An empty column list: rows using it insert only Id, discriminator and Name. The
            // table below lists each row with its table, fixed id, class (stored as the
            // discriminator), name and any extra column values.
            var none = new (string, object)[0];
            (string Table, int Id, Type Type, string Name, (string Column, object Value)[] Values)[] rows =
            {
                ("GridTypeBase", 1, typeof(RaceManagement.Core.Model.Grids.TimedQualifyingGridType), "Best laptime", none),
                ("GridTypeBase", 2, typeof(RaceManagement.Core.Model.Grids.QualifyingHeatsGridType), "Points (high-low)", none),
                ("GridTypeBase", 3, typeof(RaceManagement.Core.Model.Grids.QualifyingHeatsGridType), "Points (low-high)", none),
                ("GridTypeBase", 5, typeof(RaceManagement.Core.Model.Grids.MergeResultGridType), "Merge result", none),
                ("GridTiebreakBase", 1, typeof(RaceManagement.Core.Model.Tiebreaks.WinsThenBestLapTiebreak), "Wins then best lap", new (string, object)[] { ("Category", 2) }),
                ("GridTiebreakBase", 2, typeof(RaceManagement.Core.Model.Tiebreaks.FirstHeatResultTiebreak), "First heat finishing position", new (string, object)[] { ("Category", 2) }),
                ("GridTiebreakBase", 3, typeof(RaceManagement.Core.Model.Tiebreaks.WhenSetLaptimeTiebreak), "Time set first", new (string, object)[] { ("Category", 1) }),
                ("GridTiebreakBase", 4, typeof(RaceManagement.Core.Model.Tiebreaks.BestLapTiebreak), "Best lap", new (string, object)[] { ("Category", 1) }),
                ("GridTiebreakBase", 5, typeof(RaceManagement.Core.Model.Tiebreaks.BestResultThenBestLapInLastRaceTiebreak), "Best result then best lap in last race", new (string, object)[] { ("Category", 2) }),
                ("GridTiebreakBase", 6, typeof(RaceManagement.Core.Model.Tiebreaks.SecondBestLaptimeTiebreak), "Second best laptime", new (string, object)[] { ("Category", 1) }),
                ("GridTiebreakBase", 7, typeof(RaceManagement.Core.Model.Tiebreaks.BestRaceTimeGridTiebreak), "Best race time", new (string, object)[] { ("Category", 2) }),
                ("GridTiebreakBase", 8, typeof(RaceManagement.Core.Model.Tiebreaks.BestQualifyingTimeTiebreak), "Best qualifying time", new (string, object)[] { ("Category", 2) }),
                ("MergeTypeBase", 3, typeof(RaceManagement.Core.Model.MergeTypes.PointsLowHighMergeType), "Points (low-high)", none),
                ("MergeTypeBase", 4, typeof(RaceManagement.Core.Model.MergeTypes.PointsHighLowMergeType), "Points (high-low)", none),
                ("MergeTypeBase", 5, typeof(RaceManagement.Core.Model.MergeTypes.FinishingPositionMergeType), "Finishing position", none),
                ("MergeTypeBase", 9, typeof(RaceManagement.Core.Model.MergeTypes.ChampPointsHighLowMergeType), "Champ points (high-low)", none),
                ("MergeTiebreakBase", 1, typeof(RaceManagement.Core.Model.MergeTiebreaks.BestPositionMergeTiebreak), "Best position", new (string, object)[] { ("Sequence", 1) }),
                ("MergeTiebreakBase", 2, typeof(RaceManagement.Core.Model.MergeTiebreaks.BestClassPositionMergeTiebreak), "Best class position", new (string, object)[] { ("Sequence", 2) }),
                ("MergeTiebreakBase", 3, typeof(RaceManagement.Core.Model.MergeTiebreaks.BestLaptimeMergeTiebreak), "Best laptime", new (string, object)[] { ("Sequence", 3) }),
                ("MergeTiebreakBase", 4, typeof(RaceManagement.Core.Model.MergeTiebreaks.BestLaptimeInLastRaceMergeTiebreak), "Best laptime in last race", new (string, object)[] { ("Sequence", 4) }),
                ("MergeTiebreakBase", 5, typeof(RaceManagement.Core.Model.MergeTiebreaks.TimeBestLaptimeSetMergeTiebreak), "Time best laptime set", new (string, object)[] { ("Sequence", 5) }),
                ("MergeTiebreakBase", 6, typeof(RaceManagement.Core.Model.MergeTiebreaks.BestRaceTimeMergeTiebreak), "Best race time", new (string, object)[] { ("Sequence", 6) }),
                ("MergeTiebreakBase", 7, typeof(RaceManagement.Core.Model.MergeTiebreaks.TotalScoreThenCountbackThenBestLapMergeTiebreak), "Total score then countback then best lap", new (string, object)[] { ("Sequence", 7) }),
                ("PenaltyTypeBase", 1, typeof(RaceManagement.Core.Model.Penalties.PositionPenaltyType), "Position", Penalty("POS", "{0} position penalty", "{0} positions penalty", "+{0} Pos")),
                ("PenaltyTypeBase", 2, typeof(RaceManagement.Core.Model.Penalties.PointPenaltyType), "Points", Penalty("PTS", "{0} point penalty", "{0} points penalty", "-{0} Pts")),
                ("PenaltyTypeBase", 3, typeof(RaceManagement.Core.Model.Penalties.LapPenaltyType), "Laps", Penalty("LAP", "{0} lap penalty", "{0} laps penalty", "-{0} Laps")),
                ("PenaltyTypeBase", 4, typeof(RaceManagement.Core.Model.Penalties.GridPenaltyType), "Grid", Penalty("GRID", "{0} grid position penalty", "{0} grid positions penalty", "+{0} Grid")),
                ("PenaltyTypeBase", 5, typeof(RaceManagement.Core.Model.Penalties.DeleteBestLapsPenaltyType), "Best laps deleted", Penalty("BLD", "Best lap deleted", "{0} best laps deleted", "-{0} BL")),
                ("PenaltyTypeBase", 6, typeof(RaceManagement.Core.Model.Penalties.ExclusionPenaltyType), "Exclusion", Penalty("EX", "Excluded", "Excluded", "EX")),
                ("PenaltyTypeBase", 7, typeof(RaceManagement.Core.Model.Penalties.PositionInClassPenaltyType), "Position in class", Penalty("PIC", "{0} position in class penalty", "{0} positions in class penalty", "+{0} Pos (in class)")),
                ("PenaltyTypeBase", 8, typeof(RaceManagement.Core.Model.Penalties.TimePenaltyType), "Seconds", Penalty("SEC", "{0} second penalty", "{0} seconds penalty", "+{0}s")),
                ("PenaltyTypeBase", 9, typeof(RaceManagement.Core.Model.Penalties.DisqualificationPenaltyType), "Disqualification", Penalty("DSQ", "Disqualified", "Disqualified", "DSQ"))
            };

            // All tables are seeded in one transaction, so any insert failure rolls back every
            // table seeded in this call.
            using (var session = sessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                // GroupBy keeps the order in which each table first appears, and each table is
                // checked on its own, so an empty PenaltyTypeBase is still filled when
                // GridTypeBase already has rows.
                foreach (var table in rows.GroupBy(r => r.Table))
                {
                    // A table with any rows is skipped whole; missing ids in a partly filled table
                    // are not added. Convert.ToInt64 accepts whatever numeric type the provider
                    // returns for count(*).
                    if (Convert.ToInt64(session.CreateSQLQuery("select count(*) from " + table.Key).UniqueResult()) != 0)
                    {
                        // Skipping leaves that table's existing rows and ids untouched.
                        continue;
                    }

                    foreach (var row in table)
                    {
                        // Table and column names come only from the constant array above; values
                        // are bound as parameters named after their columns. For penalty type 1
                        // this gives "insert into PenaltyTypeBase (Id, discriminator, Name, Code,
                        // SingularTemplate, MultipleTemplate, ShortTemplate) values (:id,
                        // :discriminator, :name, :Code, :SingularTemplate, :MultipleTemplate,
                        // :ShortTemplate)".
                        var query = session.CreateSQLQuery("insert into " + table.Key + " (Id, discriminator, Name" + string.Concat(row.Values.Select(v => ", " + v.Column))
                                                           + ") values (:id, :discriminator, :name" + string.Concat(row.Values.Select(v => ", :" + v.Column)) + ")")
                            .SetParameter("id", row.Id)
                            .SetParameter("discriminator", row.Type.FullName)
                            .SetParameter("name", row.Name);
                        // Each extra column is bound under its own name, matching the placeholder
                        // built into the SQL above; a row with the empty list binds nothing more.
                        foreach (var value in row.Values)
                        {
                            query.SetParameter(value.Column, value.Value);
                        }

                        // Each row is its own statement; a duplicate id or unknown column throws
                        // here and aborts the whole seeding transaction.
                        query.ExecuteUpdate();
                    }
                }

                // Reached only when every insert succeeded; an exception skips it, and disposing
                // the uncommitted transaction rolls it back.
                tx.Commit();
            }

            // Returned as passed so the seed steps chain.
            return sessionFactory;
        }

        /// <summary>
        /// A new database gets one display of each kind the commands and the desktop's display
        /// settings look up, named by its kind as they look it up (the e-flag controls enable
        /// "Driver Notification"), switched off (started by hand, not enabled) and set as the
        /// desktop sets a new one: the LED boards' first models on no COM port yet, the e-flag
        /// panel on the TV playlist's loopback address, the RMonitor feed on port 5000. The live
        /// results publisher posts to the promoter's live timing address (WebPublishUrl at the
        /// initial setup). A database that has displays is left as it is.
        /// </summary>
        private static ISessionFactory SeedDisplays(ISessionFactory sessionFactory)
        {
            // The count check and the saves share one transaction, so a failing save leaves no
            // displays at all.
            using (var session = sessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                // Counted by raw SQL on the base table, so displays of every kind count; one
                // existing display of any kind stops all seeding.
                if (Convert.ToInt64(session.CreateSQLQuery("select count(*) from TimingDisplayBase").UniqueResult()) == 0)
                {
                    // One display per kind. The safety lights start with an empty connection
                    // string and RMonitor with port 5000; the LED boards get their first models
                    // and no port.
                    TimingDisplayBase[] displays =
                    {
                        new WebPublisherDisplay(),
                        new SingleLineDisplay { Model = SingleLineDisplayModel.TagHL980 },
                        new MultiLineDisplay { Model = MultilineDisplayModel.Type1 },
                        new DriverNotificationDisplay { Model = "TV Playlist", ComPort = "127.0.0.1" },
                        new SafetyLightsDisplay { ConnectionString = "" },
                        new RMonitorDisplay { Port = 5000 }
                    };
                    // Every seeded display gets the same name rule and startup settings.
                    foreach (var display in displays)
                    {
                        // The name is set to the display's Type, which is the value the lookups by
                        // name expect.
                        display.Name = display.Type;
                        // Manual startup and Enabled false together keep every seeded display off
                        // until someone turns it on.
                        display.StartupMode = StartupMode.Manual;
                        display.Enabled = false;
                        // Saved through the mapping, so ids come from NHibernate's generator
                        // rather than being fixed as in the other seed steps.
                        session.Save(display);
                    }
                }

                // Commits even when nothing was saved.
                tx.Commit();
            }

            // Returned as passed; this is the factory the container registers.
            return sessionFactory;
        }

        /// <summary>
        /// Builds the four extra PenaltyTypeBase column values in a fixed order; the templates are
        /// stored as given, with {0} left for whoever formats them.
        /// </summary>
        private static (string Column, object Value)[] Penalty(string code, string singularTemplate, string multipleTemplate, string shortTemplate)
        {
            return new (string, object)[] { ("Code", code), ("SingularTemplate", singularTemplate), ("MultipleTemplate", multipleTemplate), ("ShortTemplate", shortTemplate) };
        }

        /// <summary>
        /// Registers a Chronelec connection and the decoder proxy, but only when chronelec.dat
        /// exists in the app data folder. Any failure is logged and swallowed. IPAddress.Parse runs
        /// before the Register call, so a bad UDP address leaves the connection and the proxy both
        /// unregistered.
        /// </summary>
        private void SetupChronelecConnection(IWindsorContainer container)
        {
            try
            {
                var chronelecPath = PrivenexFolders.GetAppDataPath("chronelec.dat");
                if (File.Exists(chronelecPath))
                {
                    var chronelecSettings = ChronelecSettings.Load(chronelecPath);
                    // Compared exactly and case-sensitively: only "udp" selects UDP; any other
                    // value, null included, gives the serial connection.
                    if (chronelecSettings.ConnectionType == "udp")
                    {
                        var serverAddress = chronelecSettings.IpAddress;
                        var serverPort = chronelecSettings.Port;
                        // A missing local port falls back to 2008; the server port has no
                        // fallback.
                        var localPort = chronelecSettings.LocalPort ?? 2008;
                        var disableAck = chronelecSettings.DisableAck;
                        LogInfo("Registering udp connection");
                        // The connection's constructor values come from the settings file; the
                        // container supplies its other dependencies.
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
                        // No lifestyle is given here, so Windsor's default applies, which is
                        // singleton, the same as the UDP case.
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

                    // The proxy is registered only after a connection, and only in this branch, so
                    // without chronelec.dat it cannot be resolved.
                    LogInfo("Registering chronelec decoder proxy");
                    container.Register(
                        Component
                            .For<ChronelecDecoderProxy>()
                            .ImplementedBy<ChronelecDecoderProxy>()
                            .LifeStyle.Transient);
                }
                else
                {
                    // A missing file is normal and only logged at info level.
                    LogInfo("No Chronelec config found");
                }
            }
            catch (Exception ex)
            {
                // The service carries on without Chronelec; the log entry is the only sign that
                // the config failed to load.
                LogError("An error occurred loading Chronelec config", ex);
            }
        }

        /// <summary>
        /// Gets the logger by runtime type on each call. Unlike LogError it has no guard, so a
        /// logging failure here propagates.
        /// </summary>
        private void LogInfo(string message)
        {
            var logger = LogManager.GetLogger(GetType());
            logger.Info(message);
        }
        /// <summary>
        /// Swallows any failure inside logging itself, so it can be called from catch blocks and
        /// failure paths without throwing a second exception.
        /// </summary>
        private void LogError(string message, Exception exception)
        {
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

        /// <summary>
        /// Only whether the file exists matters; its contents are never read. It is checked on each
        /// call, and CreateContainer calls it twice: once for the notification display
        /// implementation and once for the DisplayManager flag.
        /// </summary>
        private bool UseLegacyEflag()
        {
            var path = PrivenexFolders.GetAppDataPath("useCP5250eFlag");
            return File.Exists(path);
        }
        /// <summary>
        /// Consulted for each dependency of each component once added to the kernel's resolver in
        /// CreateContainer.
        /// </summary>
        public class LoggerResolver : ISubDependencyResolver
        {
            /// <summary>
            /// Accepts any dependency whose declared type is ILogger or a type implementing it.
            /// </summary>
            public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
            {
                return typeof(ILogger).IsAssignableFrom(dependency.TargetType);
            }

            public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
            {
                // Names the logger by the component's first service type. For example,
                // TimingEngine registered For<ITimingEngine> gets the logger for ITimingEngine,
                // while a class registered only as itself (like the command implementations) gets
                // one for its own class.
                return Log4NetLogger.LoggerFor(model.Services.FirstOrDefault());
            }
        }
    }
}
