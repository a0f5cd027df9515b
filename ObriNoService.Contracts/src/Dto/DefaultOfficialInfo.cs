namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Official a promoter puts in a role by default.
    /// </summary>
    public class DefaultOfficialInfo
    {
        public int DefaultOfficialId { get; set; }
        public int OfficialId { get; set; }
        public int RoleId { get; set; }
    }
}
