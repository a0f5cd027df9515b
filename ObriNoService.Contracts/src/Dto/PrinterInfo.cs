namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Printer set up for reports; IsValid is false when the system no longer has the printer.
    /// </summary>
    public class PrinterInfo
    {
        public int PrinterId { get; set; }
        public string FriendlyName { get; set; }
        public string PrinterName { get; set; }
        public int NumberOfResults { get; set; }
        public int NumberOfGrids { get; set; }
        public bool IsDefault { get; set; }
        public bool IsValid { get; set; }
    }
}
