using System.Collections.Generic;

namespace RaceManagement.Core
{
    /// <summary>
    /// A report the service builds, then prints or exports. PrepareDocument must run first.
    /// Exports give the file written, the report's subfolder, the name to show for the file and
    /// whether the file is temporary.
    /// </summary>
    public interface IReport
    {
        /// <summary>
        /// Builds the document; false when there is nothing to report.
        /// </summary>
        bool PrepareDocument();

        (string TempFilePath, string PageFilename, string ImageFilename, bool IsTempFile) ExportToPdf(bool tempFile, string pathOverride = null);

        /// <summary>
        /// One PNG file per page.
        /// </summary>
        List<(string TempFilePath, string PageFilename, string ImageFilename, bool IsTempFile)> ExportToImage(bool tempFile);

        void Print(IEnumerable<PrinterInfo> printers);
    }
}
