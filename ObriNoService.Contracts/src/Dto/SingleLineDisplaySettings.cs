/*
 * Settings for a one-line LED display on a serial port, extending DisplayBase with port, model and
 * font.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SingleLineDisplaySettings : DisplayBase
    {
        public string ComPort { get; set; }
        public SingleLineDisplayModelInfo Model { get; set; }
        public int Number { get; set; }
        public string Font { get; set; }
    }
}
