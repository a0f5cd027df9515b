using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions.Helpers;
using NHibernate;
using NHibernate.Tool.hbm2ddl;
using RaceManagement.Core.Data.NHibernate.Conventions;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// Builds the NHibernate session factory for the race model over a SQLite database file: the
    /// model is automapped with AutomappingConfiguration, the conventions in Conventions and the
    /// overrides in MappingOverrides, and the database schema is brought up to the mapping (tables
    /// and columns that are missing are added; nothing is dropped).
    /// </summary>
    public static class SessionFactoryBuilder
    {
        /// <summary>
        /// The mapping and database settings, for callers that need the NHibernate configuration
        /// itself (schema scripts, tests).
        /// </summary>
        public static FluentConfiguration Configure(string databaseFile)
        {
            // The service's sessions each hold their own connection and one may open a transaction
            // while another's is open (the timing engine does so on one thread). Transactions
            // therefore begin deferred (ReadCommitted; Serializable would BEGIN IMMEDIATE and take
            // the write lock at once) and the file keeps a write-ahead log, as the script runner
            // opens it, so readers work beside the one writer.
            var connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = databaseFile,
                Version = 3,
                FailIfMissing = false,
                DefaultIsolationLevel = IsolationLevel.ReadCommitted,
                JournalMode = SQLiteJournalModeEnum.Wal
            }.ToString();

            return Fluently.Configure()
                // The dialect declares the column types the code's own SQL reads.
                .Database(SQLiteConfiguration.Standard.ConnectionString(connectionString).Dialect<SQLiteColumnTypesDialect>())
                .Mappings(m => m.AutoMappings.Add(CreateModel()))
                // Columns such as Group are SQL keywords, so keywords are quoted.
                .ExposeConfiguration(cfg => cfg.SetProperty(global::NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "auto-quote"));
        }

        /// <summary>
        /// The automapping of the model. Abstract entity classes (penalties, session types, points
        /// schemes and the like) are mapped as the roots of their class hierarchies, so that
        /// references to them can hold any subclass.
        /// </summary>
        private static AutoPersistenceModel CreateModel()
        {
            var model = AutoMap.AssemblyOf<IEntity>(new AutomappingConfiguration())
                .Conventions.AddFromAssemblyOf<GuidUserTypeConvention>()
                .Conventions.Add(ForeignKey.EndsWith("Id"), DefaultCascade.SaveUpdate())
                .UseOverridesFromAssemblyOf<AutomappingConfiguration>();

            foreach (var baseType in typeof(IEntity).Assembly.GetTypes()
                         .Where(t => t.IsClass && t.IsAbstract && typeof(IEntity).IsAssignableFrom(t)))
            {
                model.IncludeBase(baseType);
            }

            return model;
        }

        /// <summary>
        /// Opens (creating it when missing) the database file, updates its schema to the mapping and
        /// returns the session factory.
        /// </summary>
        public static ISessionFactory Build(string databaseFile)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(databaseFile));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return Configure(databaseFile)
                .ExposeConfiguration(cfg => new SchemaUpdate(cfg).Execute(false, true))
                .BuildSessionFactory();
        }
    }
}
