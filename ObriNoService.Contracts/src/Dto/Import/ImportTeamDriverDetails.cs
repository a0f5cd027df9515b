/*
 * Team driver read from a booking: competitor id and name.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public class ImportTeamDriverDetails
    {
        public string CompetitorId { get; set; }
        public string Name { get; set; }
    }
}
