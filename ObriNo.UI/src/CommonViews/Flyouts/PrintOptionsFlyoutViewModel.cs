/*
 * Runs a flyout where the user picks printers and copy counts for a report, then prints it, saves
 * it as PDF or saves it as images through a callback supplied by the caller. Show must be called
 * first: it stores that callback and any extra options, opens the flyout, loads printers from the
 * timing service and seeds each printer's copy count. The three output actions share one validity
 * guard and one busy flag. Each one closes the flyout when its callback returns, or keeps the
 * flyout open and shows the exception message. For PDF and image output, returned files are either
 * unzipped into a folder under the user's personal folder or found by their local paths, and each
 * distinct folder is then opened in the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class PrintOptionsFlyoutViewModel : FlyoutBaseViewModel, IPrintOptionsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _printerError;
        /// <summary>
        /// Set by Show and invoked by Print, Pdf and OutputAsImage with the output kind and
        /// (printer name, copies) pairs; the actions expect Show to have run first.
        /// </summary>
        private Func<ReportOutput, IEnumerable<Tuple<string, int>>, Task<PrintCommandResponse>> _printerOptions;

        private IPrintOptions _printOptions;
        private bool _showPdf;
        private bool _isPrinting;

        public PrintOptionsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("PrintOptions", "Print Options")
        {
            _timingServiceClient = timingServiceClient;
            Printers = new BindableCollection<PrinterOption>();
        }

        public string PrinterError
        {
            get => _printerError;
            set
            {
                // The value is stored before ShowPrinterError is notified, because that property
                // reads the new value.
                Set(ref _printerError, value);
                NotifyOfPropertyChange(nameof(ShowPrinterError));
            }
        }

        public bool ShowPrinterError => !string.IsNullOrWhiteSpace(PrinterError);

        public IPrintOptions PrintOptions
        {
            get => _printOptions;
            private set
            {
                // Detach from the old options so they no longer raise Can* notifications on this
                // view model.
                if (_printOptions != null)
                {
                    _printOptions.PropertyChanged -= OnPrintOptionsPropertyChanged;
                }

                Set(ref _printOptions, value);
                NotifyOfPropertyChange(nameof(ShowPrintOptions));

                if (value != null)
                {
                    value.PropertyChanged += OnPrintOptionsPropertyChanged;
                }
            }
        }

        public bool ShowPrintOptions => PrintOptions != null;

        public bool ShowPdf
        {
            get => _showPdf;
            set => Set(ref _showPdf, value);
        }

        public IObservableCollection<PrinterOption> Printers { get; }

        public bool IsPrinting
        {
            get => _isPrinting;
            set
            {
                // All four Enable* properties derive from IsPrinting, so each needs its own
                // notification.
                Set(ref _isPrinting, value);
                NotifyOfPropertyChange(nameof(EnablePrint));
                NotifyOfPropertyChange(nameof(EnablePdf));
                NotifyOfPropertyChange(nameof(EnableOutputAsImage));
                NotifyOfPropertyChange(nameof(EnableCancel));
            }
        }

        public bool EnablePrint => !IsPrinting;
        public bool EnablePdf => !IsPrinting;
        public bool EnableOutputAsImage => !IsPrinting;
        public bool EnableCancel => !IsPrinting;

        /// <summary>
        /// With no extra options, output is allowed; otherwise it follows IsValid, which
        /// OnPrintOptionsPropertyChanged re-announces.
        /// </summary>
        public bool CanPrint => PrintOptions == null || PrintOptions.IsValid;
        public bool CanPdf => PrintOptions == null || PrintOptions.IsValid;
        public bool CanOutputAsImage => PrintOptions == null || PrintOptions.IsValid;

        public async Task Show(string reportName, ReportTypeInfo reportType, bool pdfEnabled, IPrintOptions printOptions,
            Func<ReportOutput, IEnumerable<Tuple<string, int>>, Task<PrintCommandResponse>> printerOptions)
        {
            Header = reportName + " Report Options";
            ShowPdf = pdfEnabled;
            _printerOptions = printerOptions;
            // Assigning through the property hooks change notifications on the new options.
            PrintOptions = printOptions;

            try
            {
                // The flyout opens before the printer fetch is awaited; on any exception it is
                // closed again and the exception passes on to the caller.
                IsOpen = true;
                PrinterError = null;
                IsPrinting = false;

                var result = await _timingServiceClient.GetPrinters(false);

                // When the fetch fails, the printer list keeps its earlier contents.
                if (result.Success)
                {
                    Printers.Clear();
                    foreach (var printerInfo in result.Printers)
                    {
                        Printers.Add(new PrinterOption
                        {
                            PrinterInfo = printerInfo,
                            NumberOfCopies = GetCopies(reportType, printerInfo)
                        });
                    }

                    if (Printers.Count == 0)
                    {
                        PrinterError = "No valid printers found - check printer settings";
                    }
                }

                // Extra options are initialized only after the printer list is loaded.
                if (_printOptions != null)
                {
                    await _printOptions.Initialize();
                }
            }
            catch (Exception)
            {
                IsOpen = false;
                throw;
            }
        }

        /// <summary>
        /// Invalid printers get 0 copies, which keeps them out of Print. Example: for a Results
        /// report, NumberOfResults 3 gives 3; NumberOfResults 0 gives 1 on the default printer and
        /// 0 on any other. Report types other than Results and Grids start at 0 and fall to the
        /// default-printer rule.
        /// </summary>
        private int GetCopies(ReportTypeInfo reportType, PrinterInfo printerInfo)
        {
            if (!printerInfo.IsValid)
            {
                return 0;
            }

            int numOfCopies = 0;
            switch (reportType)
            {
                case ReportTypeInfo.Results:
                    numOfCopies = printerInfo.NumberOfResults;
                    break;
                case ReportTypeInfo.Grids:
                    numOfCopies = printerInfo.NumberOfGrids;
                    break;
            }

            if (numOfCopies > 0)
            {
                return numOfCopies;
            }

            return printerInfo.IsDefault ? 1 : 0;
        }

        /// <summary>
        /// Any change on the options may affect IsValid, so all three Can* properties are
        /// re-evaluated.
        /// </summary>
        private void OnPrintOptionsPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            NotifyOfPropertyChange(nameof(CanPrint));
            NotifyOfPropertyChange(nameof(CanPdf));
            NotifyOfPropertyChange(nameof(CanOutputAsImage));
        }

        public async Task Print()
        {
            // Repeats the CanPrint rule, so a call made while the options are invalid does
            // nothing.
            if (PrintOptions != null && PrintOptions.IsValid == false)
            {
                return;
            }

            PrinterError = "";
            IsPrinting = true;
            try
            {
                // Only printers with a positive copy count are sent, each as its FriendlyName and
                // count; the response is not inspected here.
                await _printerOptions(ReportOutput.Print, Printers
                        .Where(p => p.NumberOfCopies > 0)
                        .Select(p => Tuple.Create(p.PrinterInfo.FriendlyName, p.NumberOfCopies)))
                    .ConfigureAwait(false);

                IsOpen = false;
            }
            catch (Exception ex)
            {
                // The flyout stays open with the message, and IsPrinting is reset below on both
                // paths.
                PrinterError = ex.Message;
            }

            IsPrinting = false;
        }

        public async Task Pdf()
        {
            if (PrintOptions != null && PrintOptions.IsValid == false)
            {
                return;
            }

            PrinterError = "";
            IsPrinting = true;
            try
            {
                // PDF and image output pass no printers.
                var result = await _printerOptions(ReportOutput.SaveAsPdf, Enumerable.Empty<Tuple<string, int>>()).ConfigureAwait(false);
                // Exceptions from ProcessReportResult, such as a path outside the output folder or
                // a file error, land in the catch below.
                ProcessReportResult(result);

                IsOpen = false;
            }
            catch (Exception ex)
            {
                PrinterError = ex.Message;
            }

            IsPrinting = false;
        }
        
        public async Task OutputAsImage()
        {
            if (PrintOptions != null && PrintOptions.IsValid == false)
            {
                return;
            }
            
            PrinterError = "";
            IsPrinting = true;
            try
            {
                var result = await _printerOptions(ReportOutput.SaveAsImage, Enumerable.Empty<Tuple<string, int>>()).ConfigureAwait(false);
                ProcessReportResult(result);

                IsOpen = false;
            }
            catch (Exception ex)
            {
                PrinterError = ex.Message;
            }

            IsPrinting = false;
        }

        private void ProcessReportResult(PrintCommandResponse result)
        {
            if (!result.Success)
            {
                PrinterError = result.Error;
            }
            else
            {
                var directories = new HashSet<string>();

                if (result.ReportFiles != null && result.ReportFiles.Length > 0)
                {
                    // If any file carries data, every file is written locally; otherwise the files
                    // are taken to exist already at their LocalFilePath.
                    if (result.ReportFiles.Any(r => r.Data != null && r.Data.Length > 0))
                    {
                        var printOutputDirectory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Privenex Timing");
                        foreach (var reportFile in result.ReportFiles)
                        {
                            // GetFullPath resolves ".." segments from SubFolder or Name, so the
                            // containment check runs on the final path; a Name such as
                            // "..\..\x.pdf" would resolve outside and throw.
                            var localPath = Path.GetFullPath(Path.Combine(printOutputDirectory, reportFile.SubFolder, reportFile.Name));
                            if (!IsInsideDirectory(printOutputDirectory, localPath))
                            {
                                throw new InvalidOperationException("Report file path is outside the output folder: " + reportFile.Name);
                            }

                            var folder = Path.GetDirectoryName(localPath);
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }

                            // Data is gzip-compressed and is decompressed into a newly created
                            // file, which replaces any file already at that path.
                            using (var fileStream = File.Create(localPath))
                            using (var inputStream = new MemoryStream(reportFile.Data))
                            {
                                using (var gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
                                {
                                    gzipStream.CopyTo(fileStream);
                                }
                            }

                            // The set makes a folder that holds several files open only once.
                            directories.Add(folder);
                        }
                    }
                    else
                    {
                        foreach (var directory in result.ReportFiles
                            .Where(f => !string.IsNullOrWhiteSpace(f.LocalFilePath))
                            .Select(f => f.LocalFilePath))
                        {
                            directories.Add(Path.GetDirectoryName(directory));
                        }
                    }


                    foreach (var directory in directories)
                    {
                        // Shell execution lets a folder path open in the shell's default handler
                        // rather than being run as a program.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory) { UseShellExecute = true });
                    }
                }
            }
        }

        private static bool IsInsideDirectory(string baseDirectory, string fullPath)
        {
            // A separator is appended so a sibling folder sharing the prefix, such as "Privenex
            // Timing2", does not count as inside. The comparison ignores case to match Windows
            // paths.
            var basePath = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The test means containment only because fullPath has already been resolved by
            // GetFullPath, as the caller does.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closing does not stop a callback already running; EnableCancel is false while printing.
        /// </summary>
        public void Cancel()
        {
            IsOpen = false;
        }

        /// <summary>
        /// One row per printer from the service; Print sends a printer only when NumberOfCopies is
        /// above zero.
        /// </summary>
        public class PrinterOption
        {
            public PrinterInfo PrinterInfo { get; set; }
            public int NumberOfCopies { get; set; }
        }
    }
}
