/*
 * Exposes a database backup as a named command whose implementation hands the requested backup
 * path to the injected script runner and reports success with an empty response.
 */
using ObriNo.Core.Data;
using ObriNoService.Contracts.Command.Tools;

namespace ObriNoService.Command.Tools
{
    public class BackupDatabase : CommandBase<BackupDatabaseArgs, BackupDatabaseArgs.Response, BackupDatabaseImpl>
    {
        public override string Name => BackupDatabaseArgs.Command;
    }


    public class BackupDatabaseImpl : CommandImplBase<BackupDatabaseArgs, BackupDatabaseArgs.Response>
    {
        private readonly IDbScriptRunner _scriptRunner;

        public BackupDatabaseImpl(IDbScriptRunner scriptRunner)
        {
            _scriptRunner = scriptRunner;
        }

        public override BackupDatabaseArgs.Response Execute(BackupDatabaseArgs args)
        {
            // Any exception from the runner propagates, so Success is reached only after BackupDb
            // returns.
            _scriptRunner.BackupDb(args.BackupPath);
            return Success(new BackupDatabaseArgs.Response());
        }
    }
}
