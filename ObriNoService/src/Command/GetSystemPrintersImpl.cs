/*
 * Returns the names of the printers installed on the machine running the service, read from
 * System.Drawing's PrinterSettings. The injected read-only session is disposed with the command.
 */
using System.Drawing.Printing;
using System.Linq;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;

namespace ObriNoService.Command;

public class GetSystemPrinters : CommandBase<GetSystemPrintersArgs, GetSystemPrintersArgs.Response, GetSystemPrintersImpl>
{
	public override string Name => GetSystemPrintersArgs.Command;
}

public class GetSystemPrintersImpl : CommandImplBase<GetSystemPrintersArgs, GetSystemPrintersArgs.Response>
{
	private readonly IReadOnlySession _nhSession;

	public GetSystemPrintersImpl(IReadOnlySession nhSession)
	{
		_nhSession = nhSession;
	}

	public override GetSystemPrintersArgs.Response Execute(GetSystemPrintersArgs args)
	{
		// InstalledPrinters is a non-generic collection of strings, so Cast is needed before
		// ToArray. With no printers installed the array is empty.
		var list = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
		return Success(new GetSystemPrintersArgs.Response() { Printers = list });
	}

	public override void Dispose()
	{
		_nhSession.Dispose();
		base.Dispose();
	}
}
