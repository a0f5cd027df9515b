/*
 * Official role with its id and name.
 */
namespace ObriNoService.Contracts.Dto
{
    public class OfficialRoleInfo
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
    }
}
