/*
 * Edits one promoter through the timing service. OnInitialize fetches the promoter when its id is
 * above 0, keeps the whole PromoterInfo in _promoter, and copies the editable fields into bindable
 * properties. Save sends either an add or an update, passing the edited fields together with every
 * other setting from _promoter unchanged, and then sends the officials list. _promoter is the only
 * link between loading and saving, so an unloaded or failed load leaves Save with the values of an
 * empty PromoterInfo. Service failures and exceptions caught in Save are shown through
 * ErrorMessage instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    /// <summary>
    /// Edits one promoter; a promoter id of 0 means a new promoter. The name, contact details,
    /// default flag and officials are edited here; every other setting of the promoter is saved
    /// back as loaded.
    /// </summary>
    public class PromoterDetailsViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Starts as an empty PromoterInfo so that a new promoter's Save still has settings to
        /// pass. OnInitialize replaces it with the loaded promoter.
        /// </summary>
        private PromoterInfo _promoter = new PromoterInfo();
        private string _name;
        private string _website;
        private string _email;
        private string _phoneNumber;
        private bool _isDefault;
        private string _errorMessage;

        /// <summary>
        /// An id of 0 or less means a new promoter. Nothing is fetched here; loading waits for
        /// OnInitialize.
        /// </summary>
        public PromoterDetailsViewModel(ITimingServiceClient timingServiceClient, int promoterId)
        {
            _timingServiceClient = timingServiceClient;
            PromoterId = promoterId;
            Officials = new BindableCollection<OfficialViewModel>();
        }

        /// <summary>
        /// The setter is private so Save can switch a newly added promoter to the id the service
        /// returns. A second Save then updates that promoter instead of adding another.
        /// </summary>
        public int PromoterId { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                // CanSave is derived from Name, so it is announced again on every Name change.
                // Caliburn.Micro uses that to enable or disable a bound Save action.
                Set(ref _name, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string Website
        {
            get => _website;
            set => Set(ref _website, value);
        }

        public string Email
        {
            get => _email;
            set => Set(ref _email, value);
        }

        public string PhoneNumber
        {
            get => _phoneNumber;
            set => Set(ref _phoneNumber, value);
        }

        public bool IsDefault
        {
            get => _isDefault;
            set => Set(ref _isDefault, value);
        }

        public IObservableCollection<OfficialViewModel> Officials { get; }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// A null, empty or whitespace-only name blocks saving. Every other field may be left
        /// empty.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Name);

        protected override async void OnInitialize()
        {
            base.OnInitialize();

            // A new promoter has nothing to load, so the fields stay empty and _promoter stays
            // blank.
            if (PromoterId <= 0)
            {
                return;
            }

            var response = await _timingServiceClient.GetPromoter(PromoterId);
            // On failure the fields keep their current values and _promoter is not replaced, so
            // the error message is the only sign that the load failed.
            if (!response.Success)
            {
                ErrorMessage = response.Error;
                return;
            }

            _promoter = response.Promoter;
            Name = _promoter.Name;
            Website = _promoter.Website;
            Email = _promoter.Email;
            PhoneNumber = _promoter.PhoneNumber;
            IsDefault = _promoter.IsDefaultPromoter;
            // The list is cleared before filling so that it holds only the loaded officials. A
            // null official array from the service is treated as empty.
            Officials.Clear();
            Officials.AddRange((_promoter.Officials ?? new OfficialInfo[0]).Select(o => new OfficialViewModel
            {
                Id = o.OffialId,
                OfficialName = o.Name,
                SignatureImageName = o.SignatureImagePath
            }));
        }

        /// <summary>
        /// Adds a blank official row. Save drops rows that still have no name.
        /// </summary>
        public void AddOfficial()
        {
            Officials.Add(new OfficialViewModel());
        }

        /// <summary>
        /// Adds or updates the promoter, then its officials; the first failure is shown and stops
        /// the save.
        /// </summary>
        public async Task Save()
        {
            // Clears any earlier error, so a save that succeeds leaves no old message behind.
            ErrorMessage = null;
            // The loaded promoter supplies every setting that this screen does not edit.
            var p = _promoter;
            try
            {
                if (PromoterId <= 0)
                {
                    // Only the name, website, email, phone number and default flag come from this
                    // screen; the rest come from p. The one array argument is always passed empty.
                    var added = await _timingServiceClient.AddPromoter(Name, Website, Email, PhoneNumber, p.ReportImageFullName, p.ReportHeaderHeight, p.WebPublishUri,
                        p.ResultsSiteId, p.ResultApiUri, p.ResultApiToken, p.EventSource, p.ImportUrl, p.ImportToken, p.ImportKey, p.SearchStartOffset,
                        p.SearchEndOffset, p.FirstHeatInOrderOfEntry, p.ClassificationOption, p.ClassifiationLaps, p.ClassificationPercentage,
                        p.AutoConfirmResults, IsDefault, p.DefaultKartAssignmentType, p.DriverNumberDisplayMode, p.PenaltyApplicationOrder,
                        p.RaceNumbersForQualifying, p.ReportFooterImageFullName, p.DefaultGridReportFormat, p.PublicResultUrlRoot, p.NumberOfRecordsToPrint,
                        p.PlacePenaltyMode, p.DisableReportScaling, p.AutoHoldResult, p.ShowNationality, new string[0], p.LateEntriesOnBackOfGrid,
                        p.CompetitorResultReportText, p.CompetitorResultReportImage, p.PaperSize, p.PublishScheduledStartTimes,
                        p.QualifyingSessionPercentageThreshold, p.PublishNotifications, p.PublishSessionRunningTime, p.IncludeDnfInReverseGrids,
                        p.IncludeDnsInReverseGrids, p.IncludeDsqInReverseGrids);
                    // A failed add stops the save before the officials are sent, and PromoterId
                    // stays at its old value.
                    if (!added.Success)
                    {
                        ErrorMessage = added.Error;
                        return;
                    }

                    // Storing the new id gives the officials call its promoter and makes any later
                    // Save an update.
                    PromoterId = added.PromoterId;
                }
                else
                {
                    // Same argument list as the add, with the existing id first; only the five
                    // edited values differ from what was loaded.
                    var updated = await _timingServiceClient.UpdatePromoter(PromoterId, Name, Website, Email, PhoneNumber, p.ReportImageFullName, p.ReportHeaderHeight,
                        p.WebPublishUri, p.ResultsSiteId, p.ResultApiUri, p.ResultApiToken, p.EventSource, p.ImportUrl, p.ImportToken, p.ImportKey,
                        p.SearchStartOffset, p.SearchEndOffset, p.FirstHeatInOrderOfEntry, p.ClassificationOption, p.ClassifiationLaps,
                        p.ClassificationPercentage, p.AutoConfirmResults, IsDefault, p.DefaultKartAssignmentType, p.DriverNumberDisplayMode,
                        p.PenaltyApplicationOrder, p.RaceNumbersForQualifying, p.ReportFooterImageFullName, p.DefaultGridReportFormat, p.PublicResultUrlRoot,
                        p.NumberOfRecordsToPrint, p.PlacePenaltyMode, p.DisableReportScaling, p.AutoHoldResult, p.ShowNationality, new string[0],
                        p.LateEntriesOnBackOfGrid, p.CompetitorResultReportText, p.CompetitorResultReportImage, p.PaperSize, p.PublishScheduledStartTimes,
                        p.QualifyingSessionPercentageThreshold, p.PublishNotifications, p.PublishSessionRunningTime, p.IncludeDnfInReverseGrids,
                        p.IncludeDnsInReverseGrids, p.IncludeDsqInReverseGrids);
                    // A failed update stops the save, so the officials are not sent.
                    if (!updated.Success)
                    {
                        ErrorMessage = updated.Error;
                        return;
                    }
                }

                // Reached only after the promoter was saved. Rows whose name is null or whitespace
                // are left out, so an added row that was never filled in is discarded, and the
                // remaining rows are sent together in one call.
                var officials = await _timingServiceClient.UpdatePromoterOfficials(PromoterId, Officials
                    .Where(o => !string.IsNullOrWhiteSpace(o.OfficialName))
                    .Select(o => new OfficialInfo { OffialId = o.Id, Name = o.OfficialName, SignatureImagePath = o.SignatureImageName })
                    .ToArray());
                if (!officials.Success)
                {
                    ErrorMessage = officials.Error;
                }
            }
            catch (Exception e)
            {
                // Any exception from the three service calls becomes the shown error. If the add
                // had already succeeded, PromoterId keeps the new id, so the next Save updates
                // that promoter.
                ErrorMessage = e.Message;
            }
        }
    }
}
