/*
 * Returns one stored printer looked up by id, converted with the names of the printers installed
 * on the machine running the service. GetPrinter supplies the command name, and GetPrinterImpl
 * does the lookup and owns the read-only session.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetPrinter : CommandBase<GetPrinterArgs, GetPrinterArgs.Response, GetPrinterImpl>
    {
        public override string Name => GetPrinterArgs.Command;
   }


    public class GetPrinterImpl : CommandImplBase<GetPrinterArgs, GetPrinterArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPrinterImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPrinterArgs.Response Execute(GetPrinterArgs args)
        {
            var printer = _nhSession.Get<Printer>(args.PrinterId);
            if (printer == null)
            {
                // An unknown id fails the command instead of returning an empty printer.
                throw new Exception($"Printer {args.PrinterId} not found");
            }

            // The installed printer list is read on each call, so printers added or removed on the
            // machine show up the next time the command runs.
            var systemPrinters = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            var printerInfo = printer.ToPrinterInfo(systemPrinters);

            return Success(new GetPrinterArgs.Response
            {
                Printer = printerInfo
            });
        }

        /// <summary>
        /// Disposes the injected session with the implementation.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
