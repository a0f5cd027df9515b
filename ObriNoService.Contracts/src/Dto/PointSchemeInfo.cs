namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Point scheme; Scores holds the points for each place in order.
    /// </summary>
    public class PointSchemeInfo
    {
        public int PointSchemeId { get; set; }
        public string PointSchemeName { get; set; }
        public PointSchemeTypeInfo PointSchemeType { get; set; }
        public bool IsArchived { get; set; }
        public bool MembersOnlyScore { get; set; }
        public string ExclusionPoints { get; set; }
        public string DnsPoints { get; set; }
        public string DnfPoints { get; set; }
        public string[] Scores { get; set; }
    }
}
