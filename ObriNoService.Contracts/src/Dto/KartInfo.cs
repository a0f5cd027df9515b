/*
 * Data carrier for a kart's full record: availability and archive flags, class, transponder,
 * chassis and engine numbers, notes, and the number plate background and foreground colours as
 * strings.
 */
namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Kart with its class, transponder and number plate colours.
    /// </summary>
    public class KartInfo
    {
        public int KartId { get; set; }
        public bool Archived { get; set; }
        public bool IsAvailable { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public int RaceClassId { get; set; }
        public string RaceClassName { get; set; }
        public int TransponderNumber { get; set; }
        public string ChassisNumber { get; set; }
        public string EngineNumber { get; set; }
        public string Notes { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
    }
}
