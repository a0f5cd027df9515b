/*
 * Maps a kart number to a transponder id, with an alias.
 */
namespace ObriNoService.Contracts.Dto
{
    public class TransponderMapInfo
    {
        public string KartNumber { get; set; }
        public int TransponderId { get; set; }
        public string Alias { get; set; }
    }
}
