/*
 * Identifies a kart component by numeric id, with a short code and a description.
 */
namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartComponentInfo
    {
        public int KartComponentId { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }
    }
}
