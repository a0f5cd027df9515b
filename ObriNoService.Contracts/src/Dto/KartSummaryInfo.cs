/*
 * Shorter kart record for lists, with its number, name, plate colours and transponder.
 */
namespace ObriNoService.Contracts.Dto
{
    public class KartSummaryInfo
    {
        public int KartId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public int TransponderNumber { get; set; }
    }
}
