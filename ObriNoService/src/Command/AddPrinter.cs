/*
 * Adds a printer record and announces it. Execute saves a Printer built from the request in one
 * transaction. It then turns the printer into a PrinterInfo, checking it against the printers
 * installed on the machine running the service. PrinterAdded is sent only when that conversion
 * gives a result. The response always carries the new id.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using NHibernate;
using RaceManagement.Core.Model;
using ObriNo.Core;
using AddPrinterArgs = ObriNoService.Contracts.Command.AddPrinterArgs;
using AddPrinterResponse = ObriNoService.Contracts.Command.AddPrinterArgs.Response;

namespace ObriNoService.Command
{
	public class AddPrinter : CommandBase<AddPrinterArgs, AddPrinterResponse, AddPrinterImpl>
	{
		public override string Name
		{
			get { return AddPrinterArgs.Command; }
		}
	}

	public class AddPrinterImpl : CommandImplBase<AddPrinterArgs, AddPrinterResponse>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		
		public AddPrinterImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPrinterArgs,AddPrinterArgs.Response>

		public override AddPrinterResponse Execute(AddPrinterArgs args)
		{
			PrinterInfo printerInfo;
			// Stays 0 unless the save and commit succeed.
			var printerId = 0;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var printer = new Printer
				{
					FriendlyName = args.FriendlyName,
					PrinterName = args.PrinterName,
					NumberResultsToPrint = args.NumberOfResults,
					NumberOfGridsToPrint = args.NumberOfGrids,
					IsDefault = args.IsDefault,
				};

				_nhSession.Save(printer);
				tx.Commit();
				// The printer names installed on this machine are passed in, so the DTO can be
				// built against what the service host can actually print to.
				printerInfo = printer.ToPrinterInfo(System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList());
				printerId = printer.Id;
			}

			// A null PrinterInfo skips the notification but still returns the new id to the
			// caller.
			if(printerInfo != null)
				_messenger.Send(new PrinterAdded
				{
					PrinterId = printerId,
					NewPrinterInfo = printerInfo,
				});

			return Success(new AddPrinterResponse
			{ 
				PrinterId = printerId,
			});
		}

		/// <summary>
		/// Disposing the command also disposes its NHibernate session.
		/// </summary>
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion
	}
}
