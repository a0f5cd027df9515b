using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using ObriNo.Core.Infrastructure;
using RaceManagement.Core;

namespace ObriNo.Reports.PrintProcessing
{
    /// <summary>
    /// Prints finished reports. A printer is a device outside this program, so printing goes no
    /// further than the PDF: each printer a report is sent to gets the rendered PDF in a folder of
    /// its own under the output folder (by default "Printed" in the ObriNo documents folder), once
    /// whatever the number of copies.
    /// </summary>
    public class PdfPrintProcessor : IPrintProcessor
    {
        private readonly string _outputFolder;

        public PdfPrintProcessor()
            : this(PrivenexFolders.GetMyDocumentsPath("Printed"))
        {
        }

        public PdfPrintProcessor(string outputFolder)
        {
            _outputFolder = outputFolder;
        }

        /// <summary>
        /// Writes the document as "&lt;output folder&gt;/&lt;printer&gt;/&lt;time&gt; &lt;report name&gt;.pdf" for each
        /// printer with at least one copy. No printers means nothing is printed.
        /// </summary>
        public void Print(Document document, string reportName, IEnumerable<PrinterInfo> printers)
        {
            var targets = (printers ?? Enumerable.Empty<PrinterInfo>()).Where(p => p.NumberOfCopies > 0).ToList();
            if (!targets.Any())
                return;

            byte[] pdf;
            var renderer = new PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            using (var stream = new MemoryStream())
            {
                renderer.PdfDocument.Save(stream, false);
                pdf = stream.ToArray();
            }

            var filename = CleanFileName($"{DateTime.Now:yyyyMMdd-HHmmss-fff} {reportName}".Trim()) + ".pdf";
            foreach (var printer in targets)
            {
                var printerName = printer.Printer?.PrinterName ?? printer.Printer?.FriendlyName;
                var folder = Path.Combine(_outputFolder, CleanFileName(string.IsNullOrWhiteSpace(printerName) ? "Default" : printerName));
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, filename), pdf);
            }
        }

        private static string CleanFileName(string name)
        {
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '-' : c).ToArray());
        }
    }
}
