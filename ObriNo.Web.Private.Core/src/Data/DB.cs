/*
 * Prepares a SQLite database through the script runner and hands out PetaPoco Database objects,
 * each Database() call building a new one from the runner's connection string.
 */
using System.Data.Common;
using System.Data.SQLite;

using PetaPoco;

using ObriNo.Core.Data;

namespace ObriNo.Web.Private.Core.Data
{
    public class Db : IDb
    {
        private readonly IDbScriptRunner _dbScriptRunner;

        public Db(IDbScriptRunner dbScriptRunner)
        {
            _dbScriptRunner = dbScriptRunner;
        }

        public void Initialize()
        {
            _dbScriptRunner.CreateDatabaseIfNotExists();
            _dbScriptRunner.UpgradeDb();
        }

        private string ConnectionString => _dbScriptRunner.ConnectionString;

        public object DbLock => _dbLock;

        public Database Database()
        {
            return new Database(ConnectionString, new SQLiteFactory(), null);
        }

        /// <summary>
        /// Static, so every Db instance returns this same lock through DbLock.
        /// </summary>
        public static readonly object _dbLock = new object();
    }
}
