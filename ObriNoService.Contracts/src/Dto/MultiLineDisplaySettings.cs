/*
 * Multiline display settings: COM port, model and display number.
 */
namespace ObriNoService.Contracts.Dto
{
    public class MultiLineDisplaySettings : DisplayBase
    {
        public string ComPort { get; set; }
        public MultilineDisplayModelInfo Model { get; set; }
        public int Number { get; set; }
    }
}
