namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Official serving an event in a role; 0 means no official or no role.
    /// </summary>
    public class EventOfficialInfo
    {
        public int EventOfficialId { get; set; }
        public int OfficialId { get; set; }
        public int RoleId { get; set; }
    }
}
