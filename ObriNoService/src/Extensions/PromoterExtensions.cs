/*
 * Converts a Promoter domain object, with its officials, roles and classification rule, into
 * service DTOs. ToPromoterListInfo builds a smaller list entry and ToPromoterInfo builds the full
 * settings record. Both use ToOfficialInfo and ToOfficialRoleInfo for their nested collections, so
 * officials and roles map the same way in either shape. Nested sequences are turned into arrays
 * with ToArray, so each DTO holds finished arrays rather than lazy queries over the model.
 * ToPromoterInfo fills the object first, then hands it to SetClassificationInfo, which writes the
 * classification fields onto it.
 */
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
    public static class PromoterExtensions
    {
        /// <summary>
        /// Builds the list entry: identity, kart assignment defaults, display flags, search offsets
        /// and the competitor report text and image. The Show* flags are passed through IsTrue
        /// rather than copied as they are.
        /// </summary>
        public static PromoterListInfo ToPromoterListInfo(this Promoter p)
        {
            return new PromoterListInfo
                {
                    PromoterId = p.Id,
                    Name = p.Name,
                    IsDefault = p.IsDefaultPromoter,
                    DefaultKartAssignmentType = p.DefaultKartAssignmentType,
                    StickyKartAllocation = p.StickyKartAllocation,
                    ShowTyres = p.ShowTyres.IsTrue(),
                    ShowTeam = p.ShowTeam.IsTrue(),
                    ShowNationality = p.ShowNationality.IsTrue(),
                    SearchStartOffset = p.SearchStartOffset,
                    SearchEndOffset = p.SearchEndOffset,
                    UkartUrl = p.UkartUrl,
                    CompetitorResultReportText = p.CompetitorResultReportText,
                    CompetitorResultReportImage = p.CompetitorResultReportImage,
                    OfficialRoles = p.OfficialRoles.Select(r => r.ToOfficialRoleInfo()).ToArray(),
                    Officials = p.Officials.Select(o => o.ToOfficialInfo()).ToArray()
                };
        }

        /// <summary>
        /// Each default official is reduced to three ids: its own, the referenced official's and
        /// the role's, so every entry needs a non-null Official and Role. The PlacePenaltyMode cast
        /// maps by the enum's underlying value, so the model and DTO enums must keep matching
        /// numbers.
        /// </summary>
        public static PromoterInfo ToPromoterInfo(this Promoter p)
        {
            var pi = new PromoterInfo
            {
                PromoterId = p.Id,
                Name = p.Name,
                Website = p.Website,
                PhoneNumber = p.PhoneNumber,
                Email = p.Email,
                ReportImageFullName = p.ReportImageFullName,
                ReportFooterImageFullName = p.ReportFooterImage,
                ReportHeaderHeight = p.ReportHeaderHeight,
                NumberOfRecordsToPrint = p.NumberOfRecordsToPrint,
                FirstHeatInOrderOfEntry = p.FirstHeatInOrderOfEntry,
                RaceNumbersForQualifying = p.RaceNumebrsForQual,
                WebPublishUri = p.WebPublishUri,
                ResultsSiteId = p.ResultsSiteId,
                ResultApiUri = p.ResultApiUri,
                ResultApiToken = p.ResultApiAuthToken,
                PublicResultUrlRoot = p.PublicResultUrlRoot,
                EventSource = p.EventSource,
                ImportUrl = p.ImportUrl,
                ImportToken = p.ImportToken,
                ImportKey = p.ImportKey,
                SearchStartOffset = p.SearchStartOffset,
                SearchEndOffset = p.SearchEndOffset,
                AutoConfirmResults = p.AutoConfirmResults,
                IsDefaultPromoter = p.IsDefaultPromoter,
                DriverNumberDisplayMode = p.DriverNumberDisplayMode,
                DefaultKartAssignmentType = p.DefaultKartAssignmentType,
                PenaltyApplicationOrder = p.PenaltyApplicationOrder,
                PlacePenaltyMode = (PlacePenaltyModeInfo)p.PlacePenaltyMode,
                DefaultGridReportFormat = p.DefaultGridReportFormat,
                OfficialRoles = p.OfficialRoles.Select(r => r.ToOfficialRoleInfo()).ToArray(),
                Officials = p.Officials.Select(o => o.ToOfficialInfo()).ToArray(),
                DefaultOfficials = p.DefaultOfficials.Select(o => new DefaultOfficialInfo()
                    {
                        DefaultOfficialId = o.Id,
                        OfficialId = o.Official.Id,
                        RoleId = o.Role.Id
                    }).ToArray(),
                DisableReportScaling = p.DisableReportScaling,
                AutoHoldResult = p.AutoHoldResult,
                ShowNationality = p.ShowNationality.IsTrue(),
                LateEntriesOnBackOfGrid = p.LateEntriesOnBackOfGrid,
                CompetitorResultReportImage = p.CompetitorResultReportImage,
                CompetitorResultReportText = p.CompetitorResultReportText,
                PaperSize = p.PaperSize,
                PublishScheduledStartTimes = p.PublishScheduledStartTimes,
                PublishNotifications = p.PublishNotifications,
                QualifyingSessionPercentageThreshold = p.QualifyingSessionPercentageThreshold,
                PublishSessionRunningTime = p.PublishSessionRunningTime,
                IncludeDnfInReverseGrids = p.IncludeDnfInReverseGrids,
                IncludeDnsInReverseGrids = p.IncludeDnsInReverseGrids,
                IncludeDsqInReverseGrids = p.IncludeDsqInReverseGrids
            };

            // Classification is set after the object is built because the fields it fills depend
            // on the runtime subtype of ClassificationOption, which an initializer cannot branch
            // on.
            SetClassificationInfo(p.ClassificationOption, pi);

            return pi;
        }

        /// <summary>
        /// Writes all three classification fields on every path, so no value from an earlier mode
        /// is left behind on the DTO.
        /// </summary>
        static void SetClassificationInfo(ClassificationOptionBase co, PromoterInfo pi)
        {
            // With no classification rule the DTO gets the enum's default value and zero laps and
            // percentage, rather than throwing.
            if (co == null)
            {
                pi.ClassificationOption = default(ObriNo.Core.Enums.ClassificationOption);
                pi.ClassifiationLaps = 0;
                pi.ClassificationPercentage = 0;
                return;
            }

            // Each case sets the option and at most one of laps or percentage, and zeroes the
            // other. For example, MinimumLaps with MinLaps 5 gives option MinimumLaps, laps 5 and
            // percentage 0.
            switch (co.Type)
            {
                case ObriNo.Core.Enums.ClassificationOption.AllCarsWithNoMinimum:
                    pi.ClassificationOption = ObriNo.Core.Enums.ClassificationOption.AllCarsWithNoMinimum;
                    pi.ClassifiationLaps = 0;
                    pi.ClassificationPercentage = 0;
                    break;

                case ObriNo.Core.Enums.ClassificationOption.MinimumLaps:
                    pi.ClassificationOption = ObriNo.Core.Enums.ClassificationOption.MinimumLaps;
                    // The cast relies on Type matching the concrete subclass. If they disagree,
                    // the cast throws InvalidCastException.
                    pi.ClassifiationLaps = ((MinimumLapsClassification)co).MinLaps;
                    pi.ClassificationPercentage = 0;
                    break;

                case ObriNo.Core.Enums.ClassificationOption.PercentageLapDown:
                    pi.ClassificationOption = ObriNo.Core.Enums.ClassificationOption.PercentageLapDown;
                    pi.ClassifiationLaps = 0;
                    // The lap-down and time modes both store their value in
                    // ClassificationPercentage, and only the option tells them apart.
                    pi.ClassificationPercentage = ((PercentageLapsClassification)co).MinPercentage;
                    break;

                case ObriNo.Core.Enums.ClassificationOption.PercentageTime:
                    pi.ClassificationOption = ObriNo.Core.Enums.ClassificationOption.PercentageTime;
                    pi.ClassifiationLaps = 0;
                    pi.ClassificationPercentage = ((PercentageTimeClassification) co).MinPercentage;
                    break;

                // Any other Type value throws ArgumentException, naming the type, with parameter
                // name "co".
                default:
                    throw new System.ArgumentException(string.Format("Unsupported classification type {0}", co.Type), "co");

            }
        }



        /// <summary>
        /// Copies the id, name and signature image path of one official, for both promoter DTOs.
        /// </summary>
        public static OfficialInfo ToOfficialInfo(this Official o)
        {
            return new OfficialInfo
                {
                    OffialId = o.Id,
                    Name = o.Name,
                    SignatureImagePath = o.SignatureImagePath
                };
        }

        /// <summary>
        /// The role's Role text becomes the DTO's Name.
        /// </summary>
        public static OfficialRoleInfo ToOfficialRoleInfo(this OfficialRole r)
        {
            return new OfficialRoleInfo
                {
                    RoleId = r.Id,
                    Name = r.Role
                };
        }
    }
}
