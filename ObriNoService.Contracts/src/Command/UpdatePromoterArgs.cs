using System.Runtime.CompilerServices;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Arguments for the UPDPRMTR command, which replaces a promoter's settings. It carries text
    /// used on reports, addresses and tokens for the results server and for imports, classification
    /// rules, grid and penalty options, and flags for publishing. ClassificationOption decides
    /// whether ClassificationLaps or ClassificationPercentage is the field that applies, so only
    /// one of the two is relevant for a given setting. ReportHeaderHeight and ShowNationality are
    /// nullable, which allows them to be left unset. ResultApiToken, ImportToken and ImportKey hold
    /// credentials as plain strings inside the message, so any message that contains them should
    /// not be logged or stored as it is.
    /// </summary>
    public class UpdatePromoterArgs : CommandArgsBase<UpdatePromoterArgs.Response>
    {
        /// <summary>
        /// Explicit parameterless constructor that chains to the base constructor, so creating the
        /// object during deserialization still goes through CommandArgsBase.
        /// </summary>
        public UpdatePromoterArgs() : base() { }

        /// <summary>
        /// The integer ID of the UpdatePromoter command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPRMTR";

        /// <summary>
        /// Promoter ID for the Promoter being updated 
        /// </summary>
        public int PromoterId { get; set; }

        /// <summary>
        /// Name of the promoter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Whether the promoter is the default promoter that will be 
        /// chosen in dropdowns and the main session grid page's promoter
        /// group is pinned to this one.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Website address for the printed grids
        /// </summary>
        public string WebsiteAddress { get; set; }

        /// <summary>
        /// Email for the printed grids
        /// </summary>
        public string Email { get; set; }
        
        /// <summary>
        /// Phone for the printed grids
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Image of the organisation that will be printed at the top of the main reports.
        /// </summary>
        public string ImageUrl { get; set; }

        /// <summary>
        /// Image of the series that will be printed at the top of the main reports.
        /// </summary>
        public string FooterImageUrl { get; set; }

        /// <summary>
        /// Height of reports header
        /// </summary>
        public double? ReportHeaderHeight { get; set; }

        /// <summary>
        /// Text of the competitor report print
        /// </summary>
        public string CompetitorResultReportText { get; set; }

        /// <summary>
        /// Image of the competitor report print
        /// </summary>
        public string CompetitorResultReportImage { get; set; }

        /// <summary>
        /// The address of the page on the results website that will be
        /// shown by default when using the eye symbol to open live timing preview.
        /// </summary>
        public string LiveTimingAddress { get; set; }

        /// <summary>
        /// The integer ID of the corresponding Result Site if there is one
        /// </summary>
        public int? ResultSiteId { get; set; }

        /// <summary>
        /// The address of the results server.
        /// </summary>
        public string ResultSiteUrl { get; set; }

        /// <summary>
        /// Token used to verify identity to the results server.
        /// </summary>
        public string ResultApiToken { get; set; }

        /// <summary>
        /// The root address of the web page that is shown when selecting sessions within this
        /// website group's event from OnTrack wall paper.
        /// </summary>
        public string PublicResultUrlRoot { get; set; }

        /// <summary>
        /// The remote server which we will copy events and data from
        /// CSMS ,LMS, KartScore, KartTrax etc.
        /// </summary>
        public EventSource EventSource { get; set; }

        /// <summary>
        /// The URL of our what we do for the various imports i.e. CSMS url, KartTrax url
        /// Used to determine action being taken when doing importing or updating.
        /// </summary>
        public string ImportUrl { get; set; }

        /// <summary>
        /// Authorise-ation token identifying this results website.
        /// </summary>
        public string ImportToken { get; set; }

        /// <summary>
        /// A authorisation field for the KartScore Key URL property.
        /// </summary>
        public string ImportKey { get; set; }

        /// <summary>
        /// When searching for event URL candidates, date on which the search
        /// should begin
        /// </summary>
        public int SearchStartOffset { get; set; }

        /// <summary>
        /// When searching for event URL candidates, date on which the search
        /// should cease.
        /// </summary>
        public int SearchEndOffset { get; set; }

        /// <summary>
        /// Whether first heats are allighned in entry order.
        /// </summary>
        public bool FirstHeatInEntryOrder { get; set; }

        /// <summary>
        /// Should we keep adding automatic positions so that each competitor
        /// has a final position?
        /// </summary>
        public bool AllStartersClassified { get; set; }

        /// <summary>
        /// Determines whether participants will be classified based on a percentage or a completed number of laps.
        /// </summary>
        public ClassificationOption ClassificationOption { get; set; }

        /// <summary>
        /// Number of laps a driver must complete to be classified in the event.
        /// </summary>
        public int ClassificationLaps { get; set; }

        /// <summary>
        /// Percentage amount of a race participants must complete to be classified in the event.
        /// </summary>
        ///
        public double ClassificationPercentage { get; set; }

        /// <summary>
        /// KartAssignmentOptions promoter Kart assignment type (Pinned, Tracked).
        /// </summary>
        public KartAssignmentType KartAssignmentType { get; set; }

        /// <summary>
        /// Display mode for the failed AMB number.
        /// </summary>
        public NumberDisplayMode NumberDisplayMode { get; set; }

        /// <summary>
        /// Whether penalties are applied before or after participants are grouped into classes
        /// </summary>
        public ApplyPenaltiesIn PenaltyApplicationOrder { get; set; }

        /// <summary>
        /// True to use car numbers for qualifying sessions
        /// False to always starting driver orders in qualifying sessions
        /// </summary>
        public bool RaceNumbersForQualifying { get; set; }

        /// <summary>
        /// The grid report format that is chosen by default for this promoter.
        /// </summary>
        public GridReportFormat DefaultGridReportFormat { get; set; }

        /// <summary>
        /// The number of fastest lap records to be printed on the fastest lap report
        /// </summary>
        public int NumberOfRecordsToPrint { get; set; }

        /// <summary>
        /// Where should penalty places be recorded back to the official one
        /// </summary>
        public PlacePenaltyModeInfo PlacePenaltyMode { get; set; }

        /// <summary>
        /// Whether to automatically scale the grid report such that it will fit the paper
        /// size when printing.
        /// </summary>
        public bool DisableReportScaling { get; set; }

        /// <summary>
        /// Whether to immediate set the result into hold on confirmation that it
        /// is correct.
        /// </summary>
        public bool AutoHoldResult { get; set; }

        /// <summary>
        /// Whether to automatically mark the result as confirmed when confirming
        /// that the driving standards are correct.
        /// </summary>
        public bool AutoConfirmResults { get; set; }

        /// <summary>
        /// Whether or not to show a competitors nationality on competitor editor page.
        /// </summary>
        public bool? ShowNationality { get; set; }

        
        /// <summary>
        /// Identifiers of the resources selected for this promoter. A null array and an empty array
        /// are not the same value here.
        /// </summary>
        public string[] SelectedResources { get; set; }

        /// <summary>
        /// True if late entries are placed at the back of the grid
        /// </summary>
        public bool LateEntriesOnBackOfGrid { get; set; }

        /// <summary>
        /// The paper size which will be used for the promoter
        /// </summary>
        public PaperSize PaperSize { get; set; }

        /// <summary>
        /// True if scheduled start times are published or false if not
        /// </summary>
        public bool PublishScheduledStartTimes { get; set; }

        /// <summary>
        /// True if notifications are published
        /// </summary>
        public bool PublishNotifications { get; set; }
        /// <summary>
        /// Percentage of laps to complete for qualifying sessions to count.
        /// </summary>
        public double QualifyingSessionPercentageThreshold { get; set; }

        /// <summary>
        /// True to publish session running time
        /// </summary>
        public bool PublishSessionRunningTime { get; set; }

        /// <summary>
        /// True if DNFs place on bottom of reverse grids
        /// </summary>
        public bool IncludeDnfInReverseGrids { get; set; }

        /// <summary>
        /// True if DNSs place on bottom of reverse grids
        /// </summary>
        public bool IncludeDnsInReverseGrids { get; set; }

        /// <summary>
        /// True if DSQs place on bottom of reverse grids
        /// </summary>
        public bool IncludeDsqInReverseGrids { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdatePromoter command
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePromoter command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
