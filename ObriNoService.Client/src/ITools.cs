namespace ObriNoService.Client
{
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command.Tools;
    using ObriNoService.Utils;

    /// <summary>
    /// Database backup and restore on the service. Both calls wait up to 600 seconds, since the
    /// service may take far longer than for an ordinary request.
    /// </summary>
    public interface ITools
    {
        /// <summary>
        /// The path is read where the service runs, not on the caller's machine.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 600 * 1000)]
        Task<BackupDatabaseArgs.Response> BackupDatabase(string backupPath);

        [WebSocketClientMethod(TimeoutMilliseconds = 600 * 1000)]
        Task<RestoreDatabaseArgs.Response> RestoreDatabase(string pathOfFileToRestore, bool retainLocalSettings);
    }
}
