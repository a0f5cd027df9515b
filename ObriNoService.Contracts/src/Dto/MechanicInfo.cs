/*
 * Mechanic with an id, a name and an archive flag.
 */
namespace ObriNoService.Contracts.Dto
{
    public class MechanicInfo
    {
        public int MechanicId { get; set; }
        public string Name { get; set; }
        public bool Archived { get; set; }
    }
}
