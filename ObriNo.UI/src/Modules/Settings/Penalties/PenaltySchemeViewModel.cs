/*
 * Loads one penalty scheme from the timing service client, shows its templates as editable rows
 * and saves them back. Activation loads the penalty types before the scheme, because each row's
 * PenaltyType is looked up in TemplatePenaltyTypes. An id below 1 means a new scheme: loading
 * clears the fields and saving adds instead of updating. Each reloaded row's SequenceChanged is
 * subscribed to renumber clashing rows, and these subscriptions are disposed and remade whenever
 * the rows are rebuilt. Service errors and exceptions are shown through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System.Reactive.Subjects;
using System.Reactive;

namespace ObriNo.UI.Modules.Settings.Penalties
{
    public class PenaltySchemeViewModel : ScreenEx
    {
        #region Internal Properties

        private readonly ITimingServiceClient _timingServiceClient;

        #endregion

        #region Bindable Properties

        private bool _isArchived;
        private bool _itemSelected;
        private int _penaltySchemeId;
        private bool _loadFailed;
        private string _errorMessage;

        private string _penaltySchemeName;

        private PenaltySchemeTemplateViewModel _selectedTemplate;

        #endregion

        #region Constructor

        public PenaltySchemeViewModel(int penaltySchemeId, ITimingServiceClient timingServiceClient)
        {
            _penaltySchemeId = penaltySchemeId;
            _timingServiceClient = timingServiceClient;
            Templates = new BindableCollection<PenaltySchemeTemplateViewModel>();
            // Only Add notifications are handled. The new items are already in Templates, so the
            // highest number includes them. For example, rows at 1 and 2 plus an added row at 0
            // give a maximum of 2, so the new row becomes 3.
            Templates.CollectionChanged += (sender, args) =>
            {
                if (args.Action == NotifyCollectionChangedAction.Add && args.NewItems != null)
                {
                    var sequence = Templates.Select(x => x.Sequence).OrderByDescending(x => x).FirstOrDefault() + 1;
                    foreach (var newItem in args.NewItems.OfType<PenaltySchemeTemplateViewModel>())
                    {
                        newItem.Sequence = sequence++;
                    }
                }
            };

            TemplatePenaltyTypes = new BindableCollection<PenaltyTypeInfo>();
            // One item for each PenaltySessionType value; ReloadTemplates falls back to the first
            // item when a stored AppliesTo has no match.
            PenaltySessionTypes =
                new BindableCollection<EnumItemViewModel<PenaltySessionType>>(
                    Enum.GetValues(typeof (PenaltySessionType))
                        .Cast<PenaltySessionType>()
                        .Select(x => new EnumItemViewModel<PenaltySessionType>(x)));


        }

        #endregion

        #region Internal Properties

        public int PenaltySchemeId
        {
            get { return _penaltySchemeId; }
            set { Set(ref _penaltySchemeId, value); }
        }

        public string PenaltySchemeName
        {
            get { return _penaltySchemeName; }
            set { Set(ref _penaltySchemeName, value); }
        }

        public bool IsArchived
        {
            get { return _isArchived; }
            set { Set(ref _isArchived, value); }
        }

        public bool ItemSelected
        {
            get { return _itemSelected; }
            set { Set(ref _itemSelected, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value); }
        }

        public IObservableCollection<PenaltySchemeTemplateViewModel> Templates { get; }

        public PenaltySchemeTemplateViewModel SelectedTemplate
        {
            get { return _selectedTemplate; }
            set {
                Set(ref _selectedTemplate, value);
            }
        }

        public IObservableCollection<PenaltyTypeInfo> TemplatePenaltyTypes { get; }
        public IObservableCollection<EnumItemViewModel<PenaltySessionType>> PenaltySessionTypes { get; }
        #endregion

        #region Overrides

        /// <summary>
        /// The awaits run in this order so the types exist before the rows look them up; otherwise
        /// every row's PenaltyType would be null.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();

            await LoadPenaltyTypes();
            await LoadData();

        }

        private async Task LoadPenaltyTypes()
        {
            try
            {
                GetPenaltyTypesArgs.Response response = await _timingServiceClient.GetPenaltyTypes();

                if (response.Success)
                {
                    TemplatePenaltyTypes.Clear();
                    // The placeholder with Id 0 is placed first, and Save drops any row still set
                    // to it. On failure or an exception the list keeps its previous contents,
                    // which is empty on first activation.
                    TemplatePenaltyTypes.AddRange(new[] {new PenaltyTypeInfo() {Id = 0, Name = "<Select penalty>"}}.Concat(response.PenaltyTypes.OrderBy(x => x.Order)));
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        private async Task LoadData()
        {
            // No stored scheme exists, so the name and rows are cleared and _loadFailed stays
            // false, which lets Save add a new scheme.
            if (_penaltySchemeId < 1)
            {
                ClearFields();
                return;
            }

            try
            {
                GetPenaltySchemeArgs.Response response = await _timingServiceClient.GetPenaltyScheme(_penaltySchemeId);
                if (response.Success)
                {
                    PenaltySchemeName = response.Scheme.Name;
                    IsArchived = response.Scheme.Archived;

                    ReloadTemplates(response.Scheme);
                }
                else
                {
                    // Nothing here resets _loadFailed, so Save stays blocked for the life of this
                    // view model.
                    _loadFailed = true;
                    ErrorMessage = "Unable to load penalty scheme, " + response.Error;
                }
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                ErrorMessage = "Unable to load penalty scheme, " + ex.Message;
            }
        }

        private readonly List<IDisposable> _templateSubscriptions = new List<IDisposable>();

        private void ReloadTemplates(PenaltySchemeInfo scheme)
        {
            // The old subscriptions are disposed first, so discarded rows can no longer trigger
            // UpdateSequences.
            ClearTemplateSubscriptions();

            Templates.Clear();
            Templates.AddRange(scheme.Templates.OrderBy(t => t.Sequence).Select(t =>
            {
                // Sequence is set in the initializer, so its SequenceChanged fires before the
                // subscription below and starts no renumbering. PenaltyType is null when the
                // stored type id is absent from TemplatePenaltyTypes.
                var vm = new PenaltySchemeTemplateViewModel()
                {
                    PenaltyTypeId = t.PenaltyTemplateId,
                    Sequence = t.Sequence,
                    Name = t.Name,
                    Comment = t.Comment,
                    PenaltyType = TemplatePenaltyTypes.FirstOrDefault(x => x.Id == t.PenaltyType.Id),
                    PenaltyValue = (int) t.PenaltyValue,
                    SelectedPenaltySessionType = PenaltySessionTypes.FirstOrDefault(x => x.Item == t.AppliesTo) ?? PenaltySessionTypes.FirstOrDefault()
                };

                _templateSubscriptions.Add(vm.SequenceChanged.Subscribe(x =>
                {
                    UpdateSequences(vm);
                }));

                return vm;
            }));
        }

        private void ClearTemplateSubscriptions()
        {
            // Disposes and removes from the front until the list is empty.
            while (_templateSubscriptions.Count > 0)
            {
                _templateSubscriptions[0].Dispose();
                _templateSubscriptions.RemoveAt(0);
            }
        }

        /// <summary>
        /// Pushes other rows up past vm's new number. It walks the rows in ascending order, with a
        /// counter starting at vm.Sequence, and each other row equal to the counter gets counter
        /// plus one, so clashes cascade. For example, rows A=1, B=2, C=3 with C set to 2 give the
        /// order A, B, C; B becomes 3, so the result is A1, C2, B3.
        /// </summary>
        private void UpdateSequences(PenaltySchemeTemplateViewModel vm)
        {
            int sequence = vm.Sequence;
            foreach (PenaltySchemeTemplateViewModel item in Templates.OrderBy(x => x.Sequence))
            {
                if (item != vm && item.Sequence == sequence)
                {
                    sequence++;
                    // The silent update keeps the moved row from raising SequenceChanged and
                    // re-entering this method.
                    item.UpdateSequence(sequence, false);
                }
            }
        }

        #region Public Methods

        public async Task Save()
        {
            // A scheme that failed to load shows blank, and saving it would overwrite the stored one.
            if (_loadFailed)
            {
                return;
            }

            try
            {
                // Rows with a blank name or comment, the placeholder type, or a value of zero or
                // less on a type that can have a value are left out of the saved scheme without
                // any message.
                var penaltySchemeInfo = new PenaltySchemeInfo()
                {
                    PenaltySchemeId = _penaltySchemeId,
                    Name = PenaltySchemeName,
                    Archived = IsArchived,
                    Templates = Templates.Where(t => !string.IsNullOrWhiteSpace(t.Name) && !string.IsNullOrWhiteSpace(t.Comment) && t.PenaltyType.Id != 0 && (t.PenaltyType.CannotHaveValue || t.PenaltyValue > 0))
                    .Select(t => new PenaltyTemplateInfo()
                    {
                        PenaltyTemplateId = t.PenaltyTypeId,
                        Name = t.Name,
                        Sequence = t.Sequence,
                        Comment = t.Comment,
                        PenaltyType = t.PenaltyType,
                        PenaltyValue = t.PenaltyValue,
                        AppliesTo = t.SelectedPenaltySessionType.Item
                    }).ToArray()
                };

                PenaltySchemeInfo updated = null;
                // Clears any earlier error so that only this save's outcome is shown.
                ErrorMessage = null;

                if (_penaltySchemeId < 1)
                {
                    var res = await _timingServiceClient.AddPenaltyScheme(penaltySchemeInfo);
                    if (res.Success)
                    {
                        // Keeps the new id, so later saves update this scheme instead of adding
                        // another.
                        _penaltySchemeId = res.NewPenaltySchemeId;
                        updated = res.NewPenaltyScheme;
                    }
                    else
                        ErrorMessage = "Unable to save penalty scheme, " + res.Error;
                }
                else
                {
                    var res = await _timingServiceClient.UpdatePenaltyScheme(penaltySchemeInfo);
                    if (res.Success)
                        updated = res.PenaltyScheme;
                    else
                        ErrorMessage = "Unable to save penalty scheme, " + res.Error;
                }

                // Rows are rebuilt from the stored scheme only on success. On failure or an
                // exception the edits stay on screen with the error.
                if (updated != null)
                {
                    _penaltySchemeId = updated.PenaltySchemeId;
                    // Rebuilds the rows and their subscriptions from the stored copy, so rows
                    // filtered out above disappear from the screen.
                    ReloadTemplates(updated);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Unable to save penalty scheme, " + ex.Message;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// ErrorMessage and IsArchived keep their values.
        /// </summary>
        private void ClearFields()
        {
            PenaltySchemeName = string.Empty;
            Templates.Clear();
        }

        #endregion
    }
}
