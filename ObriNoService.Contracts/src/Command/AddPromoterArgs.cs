/*
 * Carries the request fields for the promoter command and fixes its reply type through the generic
 * argument of CommandArgsBase, so code holding the request can name the matching Response type.
 * The nested Response returns its CommandId by reading the outer static Command field, so request
 * and reply share one code string and editing Command changes both. The reply carries the new
 * numeric PromoterId and a Dto.PromoterInfo. The remaining properties are plain settings, mostly
 * strings, flags and Core enums, with no checks in this class.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    public class AddPromoterArgs : CommandArgsBase<AddPromoterArgs.Response>
    {
        /// <summary>
        /// This is static readonly rather than const, so other assemblies read the value at run
        /// time instead of copying it into their own builds. Response.CommandId returns this same
        /// value.
        /// </summary>
        public static readonly string Command = "ADDPRMTR";

        /// <summary>
        /// Does nothing, so each property starts at its type's default: null for strings, arrays
        /// and DTOs, 0 for numbers, false for flags, and the zero value for enums.
        /// </summary>
        public AddPromoterArgs()
        {
        }

        public class Response : CommandResponseBase
        {
            /// <summary>
            /// Reads the outer Command field, so this Response always reports the same code as its
            /// request.
            /// </summary>
            public override string CommandId => AddPromoterArgs.Command;
            public int PromoterId { get; set; }
            public Dto.PromoterInfo Promoter { get; set; }
        }

        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string WebsiteAddress { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string ImageUrl { get; set; }
        public string FooterImageUrl { get; set; }
        /// <summary>
        /// This is nullable, so the header height can be left unset, which differs from an explicit
        /// height of 0.
        /// </summary>
        public double? ReportHeaderHeight { get; set; }
        public string LiveTimingAddress { get; set; }
        /// <summary>
        /// This is nullable, so "no site" can be told apart from an id of 0.
        /// </summary>
        public int? ResultSiteId { get; set; }
        public string ResultSiteUrl { get; set; }
        public string ResultApiToken { get; set; }
        public string PublicResultUrlRoot { get; set; }
        public string CompetitorResultReportText { get; set; }
        public string CompetitorResultReportImage { get; set; }
        public EventSource EventSource { get; set; }
        public string ImportUrl { get; set; }
        public string ImportToken { get; set; }
        public string ImportKey { get; set; }
        public int SearchStartOffset { get; set; }
        public int SearchEndOffset { get; set; }
        public bool FirstHeatInEntryOrder { get; set; }
        public bool RaceNumebrsForQual { get; set; }
        public ClassificationOption ClassificationOption { get; set; }
        public int ClassificationLaps { get; set; }
        public double ClassificationPercentage { get; set; }
        public bool AutoConfirmResults { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        public NumberDisplayMode NumberDisplayMode { get; set; }
        public ApplyPenaltiesIn PenaltyApplicationOrder { get; set; }
        public GridReportFormat DefaultGridReportFormat { get; set; }
        public int NumberOfRecordsToPrint { get; set; }
        public Dto.PlacePenaltyModeInfo PlacePenaltyMode { get; set; }
        public bool DisableReportScaling { get; set; }
        public bool AutoHoldResult { get; set; }
        public bool ShowNationality { get; set; }
        /// <summary>
        /// This stays null unless it is set, and nothing here requires it to be non-empty.
        /// </summary>
        public string[] SelectedResources { get; set; }
        public bool LateEntriesOnBackOfGrid { get; set; }
        public PaperSize PaperSize { get; set; }
        public bool PublishScheduledStartTimes { get; set; }
        public double QualifyingSessionPercentageThreshold { get; set; }
        public bool PublishNotifications { get; set; }
        public bool PublishSessionRunningTime { get; set; }
        public bool IncludeDnfInReverseGrids { get; set; }
        public bool IncludeDnsInReverseGrids { get; set; }
        public bool IncludeDsqInReverseGrids { get; set; }
    }
}
