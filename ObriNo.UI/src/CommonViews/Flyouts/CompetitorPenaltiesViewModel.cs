/*
 * Runs a penalty panel for one race competitor. Initialize stores the session, competitor, service
 * client and close callback, resets the form, then loads the penalty types, the competitor's
 * current penalties and the templates that fit the session. Each form setter raises change notices
 * so that CanApplyPenalty and the IDataErrorInfo indexer are read again. ApplyPenalty and
 * RemovePenalty call the service, update the penalty list, and report failures through Error, with
 * Processing raised for the length of each call. Initialize must run first, because every service
 * call reads the ids and client it stores.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Penalty panel for one race competitor: lists existing penalties, and adds penalties from
    /// templates or manual entry, or removes them.
    /// </summary>
    public class CompetitorPenaltiesViewModel : NotifyObject, IDataErrorInfo
    {
        private bool _applyChampPenalty;
        private int _champPenaltyValue;
        /// <summary>
        /// Set by Initialize and invoked only after a penalty is added successfully.
        /// </summary>
        private Action _closeAction;
        private bool _enablePenaltyValue;
        private string _error;
        private string _penaltyText;
        private int _penaltyValue;
        private bool _processing;
        /// <summary>
        /// Both ids are set by Initialize and passed unchanged to every service call.
        /// </summary>
        private int _raceCompetitorId;
        private PenaltyTypeInfo _selectedPenaltyType;
        private PenaltyTemplateInfo _selectedTemplate;
        private int _sessionId;
        private bool _showChampPenaltyPanel;
        private bool _showHeaderText;
        private ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// The three collections are created once and cannot be replaced, so bindings always keep
        /// the same instances, and loading refills them in place.
        /// </summary>
        public CompetitorPenaltiesViewModel()
        {
            CompetitorPenalties = new BindableCollection<CompetitorPenaltyViewModel>();
            Templates = new BindableCollection<PenaltyTemplateInfo>();
            ShowHeaderText = true;
            PenaltyTypes = new BindableCollection<PenaltyTypeInfo>();
        }

        public IObservableCollection<PenaltyTypeInfo> PenaltyTypes { get; }
        public IObservableCollection<CompetitorPenaltyViewModel> CompetitorPenalties { get; }
        public IObservableCollection<PenaltyTemplateInfo> Templates { get; }

        public bool ShowHeaderText
        {
            get => _showHeaderText;
            set => Set(ref _showHeaderText, value);
        }

        /// <summary>
        /// The type is set first, and its setter may reset PenaltyValue to 0. The template's value
        /// is then written after it.
        /// </summary>
        public PenaltyTemplateInfo SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                Set(ref _selectedTemplate, value);
                // Only a template with a real penalty type fills in the form. The "<select
                // penalty>" entry with Id 0 leaves the current entries alone.
                if (value?.PenaltyType != null && value.PenaltyType.Id > 0)
                {
                    // If no loaded type has this Id, for example because the types failed to load,
                    // this gives null and CanApplyPenalty stays false.
                    SelectedPenaltyType = PenaltyTypes.FirstOrDefault(x => x.Id == value.PenaltyType.Id);
                    // The template value is cast to int, so any fraction is dropped, for example
                    // 2.5 becomes 2.
                    PenaltyValue = (int) value.PenaltyValue;
                    PenaltyText = value.Comment;
                }
            }
        }

        /// <summary>
        /// CanApplyPenalty has no backing field, so every property it reads must raise its name on
        /// change.
        /// </summary>
        public int PenaltyValue
        {
            get => _penaltyValue;
            set
            {
                Set(ref _penaltyValue, value);
                NotifyOfPropertyChange("CanApplyPenalty");
                // Notifying these names makes WPF query the IDataErrorInfo indexer again, so the
                // validation messages update when related fields change.
                NotifyOfPropertyChange("PenaltyTypes");
                NotifyOfPropertyChange("PenaltyText");
            }
        }

        /// <summary>
        /// A null type enables the value field. The extra notices re-run the indexer for the text
        /// and value messages, which depend on the type.
        /// </summary>
        public PenaltyTypeInfo SelectedPenaltyType
        {
            get => _selectedPenaltyType;
            set
            {
                Set(ref _selectedPenaltyType, value);
                NotifyOfPropertyChange("CanApplyPenalty");
                // Types that cannot have a value force the value to 0 and lock the field, which
                // meets the PenaltyValue > 0 rule in CanApplyPenalty.
                if (value != null && value.CannotHaveValue)
                {
                    EnablePenaltyValue = false;
                    PenaltyValue = 0;
                }
                else
                {
                    EnablePenaltyValue = true;
                }

                NotifyOfPropertyChange("PenaltyText");
                NotifyOfPropertyChange("PenaltyValue");
            }
        }

        /// <summary>
        /// Set only by the SelectedPenaltyType setter.
        /// </summary>
        public bool EnablePenaltyValue
        {
            get => _enablePenaltyValue;
            set
            {
                Set(ref _enablePenaltyValue, value);
                NotifyOfPropertyChange("CanApplyPenalty");
            }
        }

        /// <summary>
        /// Each validation message depends on the text, so all three bound names are raised again.
        /// </summary>
        public string PenaltyText
        {
            get => _penaltyText;
            set
            {
                Set(ref _penaltyText, value);
                NotifyOfPropertyChange("CanApplyPenalty");
                NotifyOfPropertyChange("PenaltyTypes");
                NotifyOfPropertyChange("SelectedPenaltyType");
                NotifyOfPropertyChange("PenaltyValue");
            }
        }

        /// <summary>
        /// Set from hasChampPenalties in Initialize.
        /// </summary>
        public bool ShowChampPenaltyPanel
        {
            get => _showChampPenaltyPanel;
            set
            {
                Set(ref _showChampPenaltyPanel, value);
                NotifyOfPropertyChange("CanApplyPenalty");
            }
        }

        public bool ApplyChampPenalty
        {
            get => _applyChampPenalty;
            set
            {
                Set(ref _applyChampPenalty, value);
                NotifyOfPropertyChange("CanApplyPenalty");
            }
        }

        /// <summary>
        /// Read only when ApplyChampPenalty is true. For example, ApplyChampPenalty true with 0
        /// blocks applying, while ApplyChampPenalty false allows any amount. The amount is still
        /// passed to AddPenalty either way.
        /// </summary>
        public int ChampPenaltyValue
        {
            get => _champPenaltyValue;
            set
            {
                Set(ref _champPenaltyValue, value);
                NotifyOfPropertyChange("CanApplyPenalty");
            }
        }

        /// <summary>
        /// Set to true for each Remove or Apply call and reset in finally, so it also clears when
        /// the call throws.
        /// </summary>
        public bool Processing
        {
            get => _processing;
            set => Set(ref _processing, value);
        }

        /// <summary>
        /// Under the Caliburn.Micro convention, a property with the Can prefix guards the
        /// ApplyPenalty action. For example, a type with Id 3 and CannotHaveValue, value 0, text
        /// "Jump start" and ApplyChampPenalty false gives true. The same type without
        /// CannotHaveValue and value 0 gives false.
        /// </summary>
        public bool CanApplyPenalty
        {
            get
            {
                // A penalty needs a real type, a positive value unless the type forbids one, and
                // text. A championship penalty also needs a positive amount.
                if (SelectedPenaltyType != null && SelectedPenaltyType.Id != 0 &&
                    (SelectedPenaltyType.CannotHaveValue || PenaltyValue > 0))
                    if (!string.IsNullOrWhiteSpace(PenaltyText))
                        return !ApplyChampPenalty || (ApplyChampPenalty && ChampPenaltyValue > 0);
                return false;
            }
        }

        /// <summary>
        /// Keys are the bound property names, and null means valid or unknown. The value message
        /// checks only for 0, so a negative value passes here but still fails the PenaltyValue &gt;
        /// 0 rule in CanApplyPenalty.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "PenaltyTypes":
                        // Id 0 is the placeholder entry added in LoadPenaltyTypes.
                        if (SelectedPenaltyType?.Id == 0 && !string.IsNullOrWhiteSpace(PenaltyText)) return "Select penalty type";
                        break;
                    case "PenaltyText":
                        if (string.IsNullOrWhiteSpace(PenaltyText) && SelectedPenaltyType != null && SelectedPenaltyType.Id > 0) return "Enter penalty text";
                        break;
                    case "PenaltyValue":
                        if (SelectedPenaltyType != null && SelectedPenaltyType.Id > 0 && !SelectedPenaltyType.CannotHaveValue && PenaltyValue == 0) return "Enter penalty amount";
                        break;
                }
                return null;
            }
        }
        /// <summary>
        /// Holds the last service or exception message. Each Remove or Apply call clears it first,
        /// and so does ClearPenalty.
        /// </summary>
        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        /// <summary>
        /// isRace selects race or qualifying templates. Each loader catches its own exceptions, so
        /// one failure does not stop the later loads.
        /// </summary>
        public async Task Initialize(int sessionId, int raceCompetitorId, ITimingServiceClient timingServiceClient, bool hasChampPenalties, bool isRace, Action closeAction)
        {
            _timingServiceClient = timingServiceClient;
            _sessionId = sessionId;
            _raceCompetitorId = raceCompetitorId;
            _closeAction = closeAction;
            // This runs before the lists are reloaded, so FirstOrDefault picks from the previous
            // lists, or gets null on first use.
            ClearPenalty();
            
            ShowChampPenaltyPanel = hasChampPenalties;
            // Types must be loaded before schemes, because choosing a template looks up its type
            // in PenaltyTypes.
            await LoadPenaltyTypes();
            await LoadPenalties();
            await LoadPenaltySchemes(isRace);
        }

        /// <summary>
        /// The type placeholder is selected before the text is cleared, so the form ends with the
        /// Id 0 type, no text, value 0 and no championship penalty.
        /// </summary>
        public void ClearPenalty()
        {
            PenaltyValue = 0;
            SelectedTemplate = Templates.FirstOrDefault();
            SelectedPenaltyType = PenaltyTypes.FirstOrDefault();
            PenaltyText = null;
            ApplyChampPenalty = false;
            ChampPenaltyValue = 0;
            Error = null;
        }

        /// <summary>
        /// Types are sorted by Order after the placeholder. The list is cleared only on a
        /// successful result, so a failed result or an exception leaves the previous types in
        /// place.
        /// </summary>
        private async Task LoadPenaltyTypes()
        {
            try
            {
                var data = await _timingServiceClient.GetPenaltyTypes();
                if (data.Success)
                {
                    PenaltyTypes.Clear();
                    // The Id 0 placeholder heads the list so that ClearPenalty selects "nothing"
                    // and CanApplyPenalty stays false.
                    PenaltyTypes.AddRange(new[] { new PenaltyTypeInfo
                        {
                            Id=0, 
                            Name="<Select penalty>"
                        } }.Concat(data.PenaltyTypes.OrderBy(x => x.Order)
                        .ToArray()));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The first clear means a failed or throwing call leaves an empty list rather than the
        /// previous competitor's penalties.
        /// </summary>
        private async Task LoadPenalties()
        {
            try
            {
                CompetitorPenalties.Clear();
                var data = await _timingServiceClient.GetCompetitorPenalties(_sessionId, _raceCompetitorId);
                if (data.Success)
                {
                    CompetitorPenalties.Clear();
                    CompetitorPenalties.AddRange(data.Penalties.Select(CreatePenaltyViewModel));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The lookup chain runs from competitor to race class to scheme. An unsuccessful step, a
        /// PenaltySchemeId of 0, or a null scheme leaves Templates empty. Templates marked Both
        /// always pass the filter. When isRace is false, Qualify templates also pass, and when it
        /// is true, Race templates pass.
        /// </summary>
        private async Task LoadPenaltySchemes(bool isRace)
        {
            try
            {
                // Cleared before the lookups, so a class with no scheme, or a failed call, leaves
                // no templates from a previous competitor.
                Templates.Clear();
                var competitor = await _timingServiceClient.GetRaceCompetitor(_raceCompetitorId);
                if (competitor.Success)
                {
                    var raceClass = await _timingServiceClient.GetRaceClass(competitor.Competitor.RaceClassId);
                    if (raceClass.Success && raceClass.RaceClass.PenaltySchemeId > 0)
                    {
                        var scheme = await _timingServiceClient.GetPenaltyScheme(raceClass.RaceClass.PenaltySchemeId);

                        if (scheme.Success && scheme.Scheme != null)
                        {
                            Templates.AddRange(new[]
                            {
                                new PenaltyTemplateInfo()
                                {
                                    PenaltyTemplateId = 0,
                                    Name = "<select penalty>"
                                }
                            }.Concat(scheme.Scheme.Templates.Where(s =>
                                s.AppliesTo == Core.Enums.PenaltySessionType.Both ||
                                s.AppliesTo == (isRace ? Core.Enums.PenaltySessionType.Race : Core.Enums.PenaltySessionType.Qualify))));
                            // The placeholder is built without a PenaltyType, so selecting it
                            // leaves the form as ClearPenalty left it.
                            SelectedTemplate = Templates.FirstOrDefault();
                        }
                        
                    }
                }   
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The formatted penalty and the comment are joined by one space. For example, "10s" and
        /// "Track limits" give "10s Track limits". A null comment leaves a trailing space.
        /// </summary>
        private static CompetitorPenaltyViewModel CreatePenaltyViewModel(CompetitorPenaltyInfo p)
        {
            return new CompetitorPenaltyViewModel {PenaltyId = p.PenaltyId, PenaltyText = p.FormattedPenalty + " " + p.Comment};
        }

        /// <summary>
        /// A null argument throws when PenaltyId is read, and the catch turns that into Error. The
        /// row is removed by reference, so it must be the instance held in CompetitorPenalties.
        /// </summary>
        public async Task RemovePenalty(CompetitorPenaltyViewModel penalty)
        {
            try
            {
                Processing = true;
                Error = null;
                var data = await _timingServiceClient.RemovePenalty(_sessionId, _raceCompetitorId, penalty.PenaltyId);
                // The row is removed only after the service confirms the removal.
                if (data.Success) CompetitorPenalties.Remove(penalty);
                else Error = data.Error;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            finally
            {
                Processing = false;
            }
        }

        /// <summary>
        /// The form values are sent as they stand. The gate for them is CanApplyPenalty.
        /// </summary>
        public async Task ApplyPenalty()
        {
            try
            {
                Processing = true;
                Error = null;

                var data = await _timingServiceClient.AddPenalty(_sessionId, _raceCompetitorId, SelectedPenaltyType, 
                    PenaltyValue, PenaltyText, ApplyChampPenalty, ChampPenaltyValue);

                if (data.Success)
                {
                    // The returned penalty is added locally and the form is reset before the panel
                    // closes.
                    CompetitorPenalties.Add(CreatePenaltyViewModel(data.Penalty));
                    ClearPenalty();
                    _closeAction.Invoke();
                }
                else
                {
                    // On failure the form is kept and the panel stays open, so the entry can be
                    // corrected and sent again.
                    Error = data.Error;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            finally
            {
                Processing = false;
            }
        }
    }

    /// <summary>
    /// Plain auto properties that raise no change notices. Their values are set once in
    /// CreatePenaltyViewModel.
    /// </summary>
    public class CompetitorPenaltyViewModel : NotifyObject
    {
        public int PenaltyId { get; set; }
        public string PenaltyText { get; set; }
    }
}
