/*
 * Lists every stored printer, converting each against the names of the printers installed on the
 * machine running the service. GetPrinters supplies the command name, and GetPrintersImpl runs the
 * query and owns the read-only session.
 */
using System.Drawing.Printing;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetPrinters : CommandBase<GetPrintersArgs, GetPrintersArgs.Response, GetPrintersImpl>
    {
        public override string Name => GetPrintersArgs.Command;
   }


    public class GetPrintersImpl : CommandImplBase<GetPrintersArgs, GetPrintersArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPrintersImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPrintersArgs.Response Execute(GetPrintersArgs args)
        {
            // The installed printer names are read once, before the query, and the same list is
            // shared by every stored printer.
            var systemPrinters = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

            var printers = _nhSession.QueryOver<Printer>()
                .List()
                .Select(p => p.ToPrinterInfo(systemPrinters))
                .ToArray();

            return Success(new GetPrintersArgs.Response
            {
                Printers = printers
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
