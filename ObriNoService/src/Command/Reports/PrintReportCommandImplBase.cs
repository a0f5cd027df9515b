/*
 * Runs every print command in the same way. Inside a read-only session scope, the subclass's
 * CreateReport builds the report, and for default output the requested printers are resolved.
 * After that scope closes, the report is printed or exported to images or PDF, and the response
 * lists the resulting files. Last, a writable session is opened in a fresh scope for the
 * AfterReportPrinted hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using NHibernate;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace ObriNoService.Command.Reports
{
	public abstract class PrintReportCommandImplBase<TArgs, TResponse> : CommandImplBase<TArgs, TResponse>
		where TArgs : PrintCommandArgsBase<TResponse>
		where TResponse : PrintCommandResponse, new()
	{
		private readonly IServiceLocator _serviceLocator;

		protected PrintReportCommandImplBase(IServiceLocator serviceLocator)
		{
			_serviceLocator = serviceLocator;
		}

		public override TResponse Execute(TArgs args)
		{
			Stopwatch sw = Stopwatch.StartNew();
			// This starts as an empty array, so image and PDF output pass no printers.
			var printerInfo = new PrinterInfo[0];
			IReport report;
			using (var resolutionContext = _serviceLocator.CreateResolutionContext())
			using (var nhReadonlySession = resolutionContext.Resolve<IReadOnlySession>())
			{
				report = CreateReport(args, nhReadonlySession);
				// A null report ends the command here. Nothing is printed and AfterReportPrinted
				// is not called.
				if (report == null)
				{
					return Success(new TResponse());
				}
				if (args.Output == ReportOutput.Default)
				{
					var printers = nhReadonlySession.QueryOver<Printer>().List();
					// Options with zero copies are skipped. A blank printer name means the default
					// printer; any other name must match a FriendlyName exactly, and options with
					// no match are dropped. For example, the options ("",2), ("Office",0) and
					// ("Missing",1) give only the default printer with 2 copies.
					printerInfo = args.PrinterOptions.Where(x => x.NumberOfCopies > 0).Select(x =>
									{
										var printer = printers.FirstOrDefault(p => string.IsNullOrWhiteSpace(x.PrinterName) ? p.IsDefault : p.FriendlyName == x.PrinterName);
										return Tuple.Create(x, printer);
									}).Where(x => x.Item2 != null).Select(x => new PrinterInfo { Printer = x.Item2, NumberOfCopies = x.Item1.NumberOfCopies }).ToArray();
				}
			}

			TResponse response;
			if (args.Output == ReportOutput.Default)
			{
				report.Print(printerInfo);
				// Printing produces no file, so the response holds one entry with an empty name
				// and path.
				response = new TResponse { ReportFiles = new[] { new ReportFile { Name = "", LocalFilePath = "", IsTempFile = false } } };
			}
			else if (args.Output == ReportOutput.Image || args.Output == ReportOutput.ImageFromServerTemp)
			{
				// Temp files are used when not running locally or when server temp is asked for.
				// Only temp files carry their gzipped bytes in Data.
				var tempFiles = !IsLocal || args.Output == ReportOutput.ImageFromServerTemp;
				var tempFilePaths = report.ExportToImage(tempFiles);
				response = new TResponse { ReportFiles = tempFilePaths.Select(f => new ReportFile { Name = f.ImageFilename, SubFolder = f.PageFilename, LocalFilePath = f.TempFilePath, Data = tempFiles ? GetFileData(f.TempFilePath) : null, IsTempFile = tempFiles }).ToArray() };
			}
			else
			{
				// PdfFromServer forces a temp file. Even so, file bytes are embedded only when the
				// path is not blank and the command is not local; otherwise the caller gets the
				// local path.
				var tempFile = !IsLocal || args.Output == ReportOutput.PdfFromServer;
				var tempFilePath = report.ExportToPdf(tempFile);
				response = !string.IsNullOrWhiteSpace(tempFilePath.TempFilePath) && !IsLocal
					? new TResponse { ReportFiles = new[] { new ReportFile { Name = tempFilePath.ImageFilename, SubFolder = tempFilePath.PageFilename, Data = GetFileData(tempFilePath.TempFilePath), IsTempFile = tempFile } } }
					: new TResponse { ReportFiles = new[] { new ReportFile { Name = tempFilePath.ImageFilename, SubFolder = tempFilePath.PageFilename, LocalFilePath = tempFilePath.TempFilePath, IsTempFile = tempFile } } };
			}
			using (var resolutionContext = _serviceLocator.CreateResolutionContext())
			using (var nhSession = resolutionContext.Resolve<ISession>())
			{
				AfterReportPrinted(args, nhSession);
			}
			sw.Stop();
			return Success(response);
		}

		private static byte[] GetFileData(String tempFilePath)
		{
			using (var memStream = new MemoryStream())
			{
				using (var inStream = File.OpenRead(tempFilePath))
				using (var gzStream = new GZipStream(memStream, CompressionMode.Compress))
				{
					inStream.CopyTo(gzStream);
				}
				return memStream.ToArray();
			}
		}

		protected virtual void AfterReportPrinted(TArgs args, ISession nhSession)
		{

		}

		protected abstract string[] FormatTransactionLogArgs(TArgs args);

		protected abstract IReport CreateReport(TArgs args, IReadOnlySession nhReadonlySession);
	}
}
