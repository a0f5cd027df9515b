/*
 * Restores the database from a file as a named command, refusing while the timing engine holds a
 * race. After the script runner restores the file, the timing engine is reinitialized and a
 * DatabaseRestored notification is sent, in that order, so listeners hear of the restore only once
 * the engine has been reset.
 */
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command.Tools;
using ObriNoService.Contracts.Notification;
using RaceManagement.Timing.Engine;
using System;

namespace ObriNoService.Command.Tools
{

    public class RestoreDatabase : CommandBase<RestoreDatabaseArgs, RestoreDatabaseArgs.Response, RestoreDatabaseImpl>
    {
        public override string Name => RestoreDatabaseArgs.Command;
    }

    public class RestoreDatabaseImpl : CommandImplBase<RestoreDatabaseArgs, RestoreDatabaseArgs.Response>
    {

        private readonly IDbScriptRunner _scriptRunner;
        private readonly ITimingEngine _timingEngine;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public RestoreDatabaseImpl(IDbScriptRunner scriptRunner, ITimingEngine timingEngine, IMessenger messenger, ILogger logger)
        {
            _scriptRunner = scriptRunner;
            _timingEngine = timingEngine;
            _messenger = messenger;
            _logger = logger;
        }

        public override RestoreDatabaseArgs.Response Execute(RestoreDatabaseArgs args)
        {
            

            // A non-null Race blocks the restore, and the exception aborts before the script
            // runner is called.
            if (_timingEngine.Race != null)
            {
                throw new Exception("Cannot restore a database whilst a session is in progress.  Please complete the session and pause or end timing before restoring the database");
            }

            _logger.Info("Restoring database from file: " + args.PathOfFileToRestore);
            _scriptRunner.RestoreDb(args.PathOfFileToRestore, args.RetainLocalSettings);

            _logger.Info("Resetting timing engine");
            // Runs only after RestoreDb returns; if the restore throws, the engine is not reset
            // and no notification is sent.
            _timingEngine.Initialize(reinitialize: true);

            _messenger.Send(new DatabaseRestored { }); 
            return Success(new RestoreDatabaseArgs.Response());
        }
    }
}
