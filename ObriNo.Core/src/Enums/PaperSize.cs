namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Paper size of printed reports.
    /// </summary>
    public enum PaperSize
    {
        A4 = 0,
        Letter = 1,
        Legal = 2
    }
}
