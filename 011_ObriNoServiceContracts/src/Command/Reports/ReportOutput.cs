namespace ObriNoService.Contracts.Command.Reports
{
    /// <summary>
    /// Written to JSON as a number by default, so keep the existing order.
    /// </summary>
    public enum ReportOutput
    {
        Printer,
        Pdf,
        TemporaryPdf,
        Image,
        TemporaryImage
    }
}
