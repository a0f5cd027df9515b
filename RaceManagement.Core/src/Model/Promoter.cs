/*
 * Holds one promoter's configuration as an entity: contact details, report layout, result
 * publishing and API settings, event import settings, and options for grids, penalties,
 * classification and kart assignment. Every member is virtual, so a subclass can override any of
 * them. Most members are plain auto-properties with no checks. Value-type settings start at their
 * defaults (false, zero or the enum's zero value), and reference ones start as null, except for
 * the three official lists.
 */
using System.Collections.Generic;
using ObriNo.Core;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model {
    public class Promoter : IEntity {
        /// <summary>
        /// These are created with the entity and never reassigned, so OfficialRoles, Officials and
        /// DefaultOfficials always return the same list, and changes are made by adding to or
        /// removing from it.
        /// </summary>
        private readonly IList<OfficialRole> _officialRoles = new List<OfficialRole>();
        private readonly IList<Official> _officials = new List<Official>();
        private readonly IList<DefaultOfficial> _defaultOfficials = new List<DefaultOfficial>();

        /// <summary>
        /// The setter is protected, so only this class or a subclass can assign the identifier.
        /// </summary>
        public virtual int Id { get; protected set; }

        public virtual string Name { get; set; }
        public virtual string Website { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual string Email { get; set; }
        public virtual string ReportImageFullName { get; set; }
        public virtual string ReportFooterImage { get; set; }
        /// <summary>
        /// Nullable, so a header height can be left unset rather than forced to zero.
        /// </summary>
        public virtual double? ReportHeaderHeight { get; set; }
        public virtual bool FirstHeatInOrderOfEntry { get; set; }
        public virtual bool RaceNumebrsForQual { get; set; }
        public virtual string WebPublishUri { get; set; }

        public virtual string SiteCode { get; set; }

        public virtual short? ResultsSiteId { get; set; }

        public virtual string ResultApiAuthToken { get; set; }
        public virtual string ResultApiUri { get; set; }
        public virtual string PublicResultUrlRoot { get; set; }

        public virtual string UkartUrl { get; set; }

        public virtual EventSource EventSource { get; set; }
        public virtual string ImportUrl { get; set; }
        public virtual string ImportKey { get; set; }
        public virtual string ImportToken { get; set; }
        public virtual int SearchStartOffset { get; set; }
        public virtual int SearchEndOffset { get; set; }
        public virtual ClassificationOptionBase ClassificationOption { get; set; }
        public virtual bool AutoConfirmResults { get; set; }
        public virtual bool IsDefaultPromoter { get; set; }
        public virtual KartAssignmentType DefaultKartAssignmentType { get; set; }
        public virtual bool StickyKartAllocation { get; set; }
        public virtual NumberDisplayMode DriverNumberDisplayMode { get; set; }

        /// <summary>
        /// Getter-only: callers cannot swap in a different list, but the returned list is the live
        /// one, so edits to it change the promoter directly.
        /// </summary>
        public virtual IList<OfficialRole> OfficialRoles {
            get { return _officialRoles; }
        }

        public virtual IList<Official> Officials {
            get { return _officials; }
        }

        public virtual IList<DefaultOfficial> DefaultOfficials {
            get { return _defaultOfficials; }
        }

        /// <summary>
        /// Null is a third state distinct from false, so these display options can be left unset.
        /// </summary>
        public virtual bool? ShowTyres { get; set; }
        public virtual bool? ShowNationality { get; set; }
        public virtual bool? ShowTeam { get; set; }
        public virtual int NumberOfRecordsToPrint { get; set; }
        public virtual ApplyPenaltiesIn PenaltyApplicationOrder { get; set; }
        public virtual PlacePenaltyMode PlacePenaltyMode { get; set; }
        public virtual GridReportFormat DefaultGridReportFormat { get; set; }
        public virtual bool DisableReportScaling { get; set; }
        public virtual bool? IncludeUnmatchedTxOnGrid { get; set; }
        public virtual bool AutoHoldResult { get; set; }

        /// <summary>
        /// Unlike the three official lists, this has a public setter and no initializer, so it is
        /// null until assigned and can be replaced wholesale.
        /// </summary>
        public virtual List<string> ImportResources { get; set; }

        public virtual bool LateEntriesOnBackOfGrid { get; set; }

        public virtual string CompetitorResultReportText { get; set; }

        public virtual string CompetitorResultReportImage { get; set; }

        public virtual PaperSize PaperSize { get; set; }
        
        public virtual bool PublishScheduledStartTimes { get; set; }
        public virtual bool PublishNotifications { get; set; }
        public virtual bool PublishSessionRunningTime { get; set; }

        public virtual double QualifyingSessionPercentageThreshold { get; set; }
        
        public virtual bool IncludeDnfInReverseGrids { get; set; }
        public virtual bool IncludeDnsInReverseGrids { get; set; }
        public virtual bool IncludeDsqInReverseGrids { get; set; }
    }
}
