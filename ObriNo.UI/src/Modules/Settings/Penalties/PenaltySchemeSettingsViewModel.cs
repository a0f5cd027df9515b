/*
 * Backs the penalties settings page, which shows a live list of penalty schemes from the timing
 * service client and an editor for one chosen scheme at a time. Initialization fills the list
 * first and then subscribes to the update and add notifications. Those notifications are moved
 * onto the dispatcher scheduler before they change the bindable collection. Choosing an entry
 * resolves a new PenaltySchemeViewModel for that entry's id and activates it, and the entry's
 * ItemSelected flag marks the choice. The footer text is passed straight through to the timing
 * settings.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Penalties
{
    /// <summary>
    /// As a OneActive conductor, activating the editor for a newly chosen scheme makes it the
    /// single active item.
    /// </summary>
    public class PenaltySchemeSettingsViewModel : Conductor<PenaltySchemeViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ITimingSettings _timingSettings;
        private PenaltySchemeListItemViewModel _selectedPenaltyScheme;
        /// <summary>
        /// These hold the two notification subscriptions that OnInitializeAsync creates.
        /// </summary>
        private IDisposable _penaltySchemeChangedSubscription;
        private IDisposable _penaltySchemeAddedSubscription;

        public PenaltySchemeSettingsViewModel(ITimingServiceClient timingServiceClient, IServiceLocator serviceLocator, IDispatcherScheduler dispatcherScheduler, ITimingSettings timingSettings)
        {
            _timingServiceClient = timingServiceClient;
            // Only the root resolution context is kept from the locator, and every editor instance
            // is resolved from it.
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;

            PenaltySchemes = new BindableCollection<PenaltySchemeListItemViewModel>();

            DisplayName = "Penalties";
        }

        public int Order => 55;

        public bool Show => true;

        public string BumperReportFooterText
        {
            // There is no local backing field, so a read returns whatever the timing settings hold
            // at that moment.
            get => _timingSettings.BumperReportFooterText;
            set
            {
                _timingSettings.BumperReportFooterText = value;
                NotifyOfPropertyChange();
            }
        }

        public IObservableCollection<PenaltySchemeListItemViewModel> PenaltySchemes { get; private set; }

        public PenaltySchemeListItemViewModel SelectedPenaltyScheme
        {
            get => _selectedPenaltyScheme;
            set
            {
                // The old entry's flag is cleared before the new entry is stored, so this setter
                // leaves at most one entry flagged.
                if (_selectedPenaltyScheme != null)
                {
                    _selectedPenaltyScheme.ItemSelected = false;
                }
                _selectedPenaltyScheme = value;

                if (value != null)
                {
                    // The entry's id goes to the editor's constructor, so a blank entry from
                    // AddPenaltyScheme produces an editor built with id 0.
                    var psvm = _resolutionContext.Resolve<PenaltySchemeViewModel>(new ExplicitConstructorArgument<int>(value.PenaltySchemeId));
                    ActivateItemAsync(psvm);

                    _selectedPenaltyScheme.ItemSelected = true;
                }
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // The list is filled before the subscriptions exist, so the handlers always work on
            // the loaded list.
            await LoadPenaltySchemes();

            // ObserveOn makes the handler run on the dispatcher scheduler, where the bound
            // collection is changed.
            _penaltySchemeChangedSubscription = _timingServiceClient.PenaltySchemeUpdated.ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // An update for an id that is not in the list is ignored.
                    var item = PenaltySchemes.FirstOrDefault(p => p.PenaltySchemeId == x.PenaltySchemeId);
                    if (item != null)
                    {
                        item.PenaltySchemeName = x.PenaltyScheme.Name;
                        item.IsArchived = x.PenaltyScheme.Archived;
                    }
                });

            _penaltySchemeAddedSubscription = _timingServiceClient.PenaltySchemeAdded.ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var newPs = new PenaltySchemeListItemViewModel
                    {
                        PenaltySchemeId = x.PenaltySchemeId,
                        PenaltySchemeName = x.NewPenaltySchemeInfo.Name,
                        IsArchived = x.NewPenaltySchemeInfo.Archived
                    };

                    // Finds the first entry whose name is not ordinally less (ignoring case) than
                    // the new name and inserts before it. Example: with "Privenex", "Delta", a new
                    // "charlie" stops at index 1 and lands between them. A name equal to an
                    // existing one goes before it. If no entry qualifies, the loop ends and the
                    // item is appended.
                    var index = 0;
                    while (index < PenaltySchemes.Count)
                    {
                        if (string.Compare(PenaltySchemes[index].PenaltySchemeName, x.NewPenaltySchemeInfo.Name, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            index++;
                            continue;
                        }

                        PenaltySchemes.Insert(index, newPs);
                        return;
                    }

                    PenaltySchemes.Add(newPs);
                });
        }

        private async Task LoadPenaltySchemes()
        {
            // If the call fails, the current list is left as it was.
            var result = await _timingServiceClient.GetPenaltySchemes(false);
            if (result.Success)
            {
                PenaltySchemes.Clear();
                // OrderBy here uses the default string comparer, not the ordinal ignore-case
                // comparison that places added schemes.
                PenaltySchemes.AddRange(result.Schemes.OrderBy(x => x.Name).Select(p => new PenaltySchemeListItemViewModel
                {
                    PenaltySchemeId = p.PenaltySchemeId,
                    PenaltySchemeName = p.Name,
                    IsArchived = p.Archived
                }));
            }
        }

        public void AddPenaltyScheme()
        {
            // The blank entry has id 0 and no name, and it is not added to PenaltySchemes.
            // Assigning it through the setter opens an editor with id 0.
            SelectedPenaltyScheme = new PenaltySchemeListItemViewModel();
        }

        /// <summary>
        /// This is one row of the scheme list. Each property writes its field through Set.
        /// </summary>
        public class PenaltySchemeListItemViewModel : NotifyObject
        {
            private int _penaltySchemeId;
            private string _penaltySchemeName;
            private bool _isArchived;
            private bool _itemSelected;

            public int PenaltySchemeId
            {
                get => _penaltySchemeId;
                set => Set(ref _penaltySchemeId, value);
            }

            public string PenaltySchemeName
            {
                get => _penaltySchemeName;
                set => Set(ref _penaltySchemeName, value);
            }

            public bool IsArchived
            {
                get => _isArchived;
                set => Set(ref _isArchived, value);
            }

            /// <summary>
            /// In this file, only the SelectedPenaltyScheme setter writes this flag.
            /// </summary>
            public bool ItemSelected
            {
                get => _itemSelected;
                set => Set(ref _itemSelected, value);
            }
        }
    }
}
