/*
 * Contract through which reports hand a built document, its report name and target printers for
 * printing.
 */
using System.Collections.Generic;
using MigraDocCore.DocumentObjectModel;
using RaceManagement.Core;

namespace ObriNo.Reports
{
    public interface IPrintProcessor
    {
        void Print(Document document, string reportName, IEnumerable<PrinterInfo> printers);
    }
}
