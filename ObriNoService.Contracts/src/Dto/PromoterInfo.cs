/*
 * Carries one promoter's complete settings as plain properties, serialised to JSON for clients.
 * They cover contact details, report layout and printing, result publishing, importing from a
 * booking source, grid, kart and penalty defaults, officials, reverse grid rules and
 * classification. No property checks the value it is given.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Full promoter settings: report images, result publishing, import, classification and
    /// officials.
    /// </summary>
    public class PromoterInfo
    {
        public int PromoterId { get; set; }
        public string Name { get; set; }
        public string Website { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string ReportImageFullName { get; set; }
        public string ReportFooterImageFullName { get; set; }
        /// <summary>
        /// Nullable, so a promoter can leave the header height unset.
        /// </summary>
        public double? ReportHeaderHeight { get; set; }
        public int NumberOfRecordsToPrint { get; set; }
        public bool FirstHeatInOrderOfEntry { get; set; }
        public bool RaceNumbersForQualifying { get; set; }
        /// <summary>
        /// WebPublishUri and the results API pair of address and token are separate publishing
        /// settings; PublicResultUrlRoot is a third address kept alongside them.
        /// </summary>
        public string WebPublishUri { get; set; }
        public short? ResultsSiteId { get; set; }
        public string ResultApiUri { get; set; }
        public string ResultApiToken { get; set; }
        public string PublicResultUrlRoot { get; set; }
        /// <summary>
        /// Chooses the booking source that the import fields below are used with; ImportClient
        /// picks the source client whose EventSource matches the promoter's.
        /// </summary>
        public EventSource EventSource { get; set; }
        /// <summary>
        /// The address, token and key line up with the baseUri, token and key arguments that each
        /// booking source client takes.
        /// </summary>
        public string ImportUrl { get; set; }
        public string ImportToken { get; set; }
        public string ImportKey { get; set; }
        public int SearchStartOffset { get; set; }
        public int SearchEndOffset { get; set; }
        public bool AutoConfirmResults { get; set; }
        public bool IsDefaultPromoter { get; set; }
        public NumberDisplayMode DriverNumberDisplayMode { get; set; }
        public KartAssignmentType DefaultKartAssignmentType { get; set; }
        public ApplyPenaltiesIn PenaltyApplicationOrder { get; set; }
        public PlacePenaltyModeInfo PlacePenaltyMode { get; set; }
        public GridReportFormat DefaultGridReportFormat { get; set; }
        public OfficialRoleInfo[] OfficialRoles { get; set; }
        public OfficialInfo[] Officials { get; set; }
        public DefaultOfficialInfo[] DefaultOfficials { get; set; }
        public bool DisableReportScaling { get; set; }
        public bool AutoHoldResult { get; set; }
        public bool ShowNationality { get; set; }
        public bool LateEntriesOnBackOfGrid { get; set; }
        public string CompetitorResultReportImage { get; set; }
        public string CompetitorResultReportText { get; set; }
        public PaperSize PaperSize { get; set; }
        public bool PublishScheduledStartTimes { get; set; }
        public bool PublishNotifications { get; set; }
        public double QualifyingSessionPercentageThreshold { get; set; }
        public bool PublishSessionRunningTime { get; set; }
        /// <summary>
        /// Three separate switches for whether competitors who did not finish, did not start or
        /// were disqualified are put into reverse grids.
        /// </summary>
        public bool IncludeDnfInReverseGrids { get; set; }
        public bool IncludeDnsInReverseGrids { get; set; }
        public bool IncludeDsqInReverseGrids { get; set; }
        /// <summary>
        /// The chosen rule decides which of the two fields below carries its figure.
        /// </summary>
        public ClassificationOption ClassificationOption { get; set; }
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON. Set for the minimum laps option.
        /// </summary>
        public int ClassifiationLaps { get; set; }
        /// <summary>
        /// Set for the percentage options.
        /// </summary>
        public double ClassificationPercentage { get; set; }
    }
}
