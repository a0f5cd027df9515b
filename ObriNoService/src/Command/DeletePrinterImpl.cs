/*
 * Deletes a stored printer inside a database transaction, then announces the deletion through the
 * messenger. The lookup, the not-found and default-printer checks, and the delete share one
 * transaction. The PrinterDeleted message is sent only after the commit returns.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNo.Core;

namespace ObriNoService.Command
{
    public class DeletePrinterImpl : CommandImplBase<DeletePrinterArgs, DeletePrinterArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeletePrinterImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DeletePrinterArgs.Response Execute(DeletePrinterArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var printer = _nhSession.Get<Printer>(args.PrinterId);
                
                if (printer == null)
                    throw new Exception(string.Format("Printer {0} not found", args.PrinterId));

                // Either exception here leaves the method before the delete and the commit, so
                // nothing is removed and no message is sent.
                if (printer.IsDefault)
                    throw new Exception("Cannot delete the default printer");

                _nhSession.Delete(printer);
                tx.Commit();
            }

            _messenger.Send(new PrinterDeleted { PrinterId = args.PrinterId });

            return Success(new DeletePrinterArgs.Response());
        }

        /// <summary>
        /// Disposes the session this command was given before handing on to the base disposal.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
