/*
 * Binds the delete-printer command name to its argument, response and DeletePrinterImpl handler
 * types through the shared command base.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class DeletePrinter : CommandBase<DeletePrinterArgs, DeletePrinterArgs.Response, DeletePrinterImpl>
    {
        public override string Name => DeletePrinterArgs.Command;
    }
}
