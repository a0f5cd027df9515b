/*
 * Notification payload with a constant Key, a printer id and its new PrinterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PrinterUpdated
    {
        public const string Key = "N_UPDDPRT";

        public int PrinterId { get; set; }
        public PrinterInfo NewPrinterInfo { get; set; }
    }
}
