/*
 * Contract for creating, upgrading, backing up and restoring a database, and for opening
 * connections to it.
 */
using System.Data;

namespace ObriNo.Core.Data
{
  public interface IDbScriptRunner
  {
    string ConnectionString { get; }
    void CreateDatabaseIfNotExists();
    void UpgradeDb();
    void BackupDb(string backupPath);
    void RestoreDb(string backupDbPath, bool retainLocalSettings);
    IDbConnection CreateConnection();
  }
}
