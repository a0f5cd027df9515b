/*
 * Per-subclass display settings: number background and foreground colours as strings, the derived
 * variants of both, and a transponder map flag.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SubClassInfo
    {
        public string Code { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public string DerrivedNumberBgColour { get; set; }
        public string DerrivedNumberFgColour { get; set; }
        public bool UseTransponderMap { get; set; }
    }
}
