/*
 * Maps a stored printer record to its DTO, checking it against the printer names supplied by the
 * caller.
 */
using System.Collections.Generic;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
	public static class PrinterExtensions
	{
		public static PrinterInfo ToPrinterInfo(this Printer printer, List<string> systemPrinters)
		{
			// IsValid uses List.Contains with default string equality, so the name must match a
			// system printer exactly, including case.
			return new()
			{
				PrinterId = printer.Id,
				FriendlyName = printer.FriendlyName,
				PrinterName = printer.PrinterName,
				NumberOfResults = printer.NumberResultsToPrint,
				NumberOfGrids = printer.NumberOfGridsToPrint,
				IsDefault = printer.IsDefault,
				IsValid = systemPrinters.Contains(printer.PrinterName),
			};
		}
	}
}
