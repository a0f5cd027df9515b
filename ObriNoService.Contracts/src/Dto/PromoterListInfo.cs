/*
 * A slimmer view of a promoter for lists, carrying the defaults and display switches that event
 * creation reads, plus officials and their roles. Several property names match PromoterInfo.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Promoter as listed, with the settings event creation needs.
    /// </summary>
    public class PromoterListInfo
    {
        public int PromoterId { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public KartAssignmentType DefaultKartAssignmentType { get; set; }
        /// <summary>
        /// StickyKartAllocation, ShowTyres and ShowTeam appear here but not in PromoterInfo.
        /// </summary>
        public bool StickyKartAllocation { get; set; }
        public bool ShowTyres { get; set; }
        public bool ShowTeam { get; set; }
        public bool ShowNationality { get; set; }
        public int SearchStartOffset { get; set; }
        public int SearchEndOffset { get; set; }
        public string UkartUrl { get; set; }
        public string CompetitorResultReportText { get; set; }
        public string CompetitorResultReportImage { get; set; }
        public OfficialRoleInfo[] OfficialRoles { get; set; }
        public OfficialInfo[] Officials { get; set; }
    }
}
