/*
 * Holds a session's duration text and the number of grid, result and competitor sheets to print.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionSettingsInfo
    {
        public string Duration { get; set; }
        public int GridSheetsToPrint { get; set; }
        public int ResultSheetsToprint { get; set; }
        public int CompetitorResultsToPrint { get; set; }
    }
}
