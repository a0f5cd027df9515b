/*
 * Five output targets numbered 0 to 4, followed by aliases that share their values; for example,
 * Default and Print both equal Printer, which is 0.
 */
namespace ObriNoService.Contracts.Command.Reports
{
    public enum ReportOutput
    {
        Printer,
        Pdf,
        TemporaryPdf,
        Image,
        TemporaryImage,
        Default = Printer,
        Print = Printer,
        SaveAsPdf = Pdf,
        PdfFromServer = TemporaryPdf,
        SaveAsImage = Image,
        ImageFromServerTemp = TemporaryImage
    }
}
