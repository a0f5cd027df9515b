/*
 * Declares a flyout shown for a named report and its type, with a PDF switch and print options.
 * Its callback receives the chosen ReportOutput and string–int pairs, and returns a print
 * response.
 */
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface IPrintOptionsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(string reportName, ReportTypeInfo reportType, bool pdfEnabled, IPrintOptions printOptions, Func<ReportOutput, IEnumerable<Tuple<string, int>>, Task<PrintCommandResponse>> printerOptions);
    }
}
