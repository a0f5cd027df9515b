/*
 * Updates a stored printer's settings. UpdatePrinter reports the command name and names
 * UpdatePrinterImpl as its implementation. The implementation copies the request fields onto the
 * loaded printer and commits. It then builds a PrinterInfo using the names of the printers
 * installed on this machine, and sends PrinterUpdated.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using NHibernate;

namespace ObriNoService.Command;

public class UpdatePrinter : CommandBase<UpdatePrinterArgs, UpdatePrinterArgs.Response, UpdatePrinterImpl>
{
  public override string Name => UpdatePrinterArgs.Command;
}

public class UpdatePrinterImpl : CommandImplBase<UpdatePrinterArgs, UpdatePrinterArgs.Response>
{
  private readonly ISession _nhSession;
  private readonly IMessenger _messenger;

  public UpdatePrinterImpl(ISession nhSession, IMessenger messenger)
  {
    _nhSession = nhSession;
    _messenger = messenger;
  }

  public override UpdatePrinterArgs.Response Execute(UpdatePrinterArgs args)
  {
    PrinterInfo printerInfo;
    using (ITransaction transaction = _nhSession.BeginTransactionEx())
    {
      Printer printer = _nhSession.Get<Printer>(args.PrinterId);
      if (printer == null)
        throw new Exception($"Printer {args.PrinterId} not found");

      printer.FriendlyName = args.FriendlyName;
      printer.PrinterName = args.PrinterName;
      printer.NumberResultsToPrint = args.NumberOfResults;
      printer.NumberOfGridsToPrint = args.NumberOfGrids;
      // Other printers' default flags are not changed here.
      printer.IsDefault = args.IsDefault;
      // No Save call is made; the changes to the loaded entity are written by the session when the
      // transaction commits.
      transaction.Commit();
      // InstalledPrinters gives the printer names known to the local machine.
      printerInfo = printer.ToPrinterInfo(PrinterSettings.InstalledPrinters.Cast<string>().ToList());
    }

    if (printerInfo != null)
    {
      _messenger.Send(new PrinterUpdated()
      {
        PrinterId = args.PrinterId,
        NewPrinterInfo = printerInfo
      });
    }

    return Success(new UpdatePrinterArgs.Response());
  }

  public override void Dispose()
  {
    _nhSession.Dispose();
    base.Dispose();
  }
}
