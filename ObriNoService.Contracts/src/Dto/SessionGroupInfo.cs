/*
 * Groups dependent sessions under one name with a dirty flag.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionGroupInfo
    {
        public SessionInfo[] DependantSessions { get; set; }
        public string Name { get; set; }
        public bool IsDirty { get; set; }
    }
}
