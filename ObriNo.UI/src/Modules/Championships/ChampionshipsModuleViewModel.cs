/*
 * Keeps a bindable list of championships in step with the timing service and shows the selected
 * championship's table as the conducted child item. On activation it registers the edit flyout and
 * subscribes to the service's championship-added and championship-updated streams on the
 * dispatcher scheduler, then loads the list. Deactivation disposes both subscriptions and
 * unregisters the flyout. LoadChampionships merges fresh results into Champs in place and restores
 * the selection by id, which reactivates and re-initializes the table. Toggling ShowArchived
 * starts a reload without waiting for it.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Championships.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Notification;

namespace ObriNo.UI.Modules.Championships
{
    public class ChampionshipsModuleViewModel: Conductor<ChampionshipTableViewModel>, IModule
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IServiceLocator _serviceLocator;
        private readonly IMessenger _messenger;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly Core.Infrastructure.Logging.ILogger _logger;
        private readonly IEditChampionshipFlyoutViewModel _editChampionshipFlyout;
        private ChampionshipViewModel _selectedChamp;
        private ChampionshipTableViewModel _champTableViewModel;
        private bool _showArchived;
        /// <summary>
        /// Holds only the edit flyout; each entry is registered through the messenger on activation
        /// and unregistered on deactivation.
        /// </summary>
        private IFlyoutBaseViewModel[] _flyouts;

        public ChampionshipsModuleViewModel(ITimingServiceClient timingServiceClient,
                                             IServiceLocator serviceLocator,
                                             IMessenger messenger,
                                             IDispatcherScheduler dispatcherScheduler,
                                             Core.Infrastructure.Logging.ILogger logger,
                                             IEditChampionshipFlyoutViewModel editChampionshipFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _serviceLocator = serviceLocator;
            _messenger = messenger;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            _editChampionshipFlyout = editChampionshipFlyout;

            Champs = new BindableCollection<ChampionshipViewModel>();

            _flyouts = new IFlyoutBaseViewModel[]
                           {
                               _editChampionshipFlyout
                           };
        }

        public string Name => "Championships";
        /// <summary>
        /// Each read builds a new icon instance.
        /// </summary>
        public object Icon => new ChampionshipsIconViewModel();
        public int Order => 40;
        public IObservableCollection<ChampionshipViewModel> Champs { get; private set; }
        public bool ShowArchived
        {
            get => _showArchived;
            set
            {
                _showArchived = value;
                NotifyOfPropertyChange(nameof(ShowArchived));
                // The returned task is passed to NotAwaited with the logger rather than awaited,
                // so the setter returns before the reload finishes.
                LoadChampionships().NotAwaited(_logger);
            }
        }

        public ChampionshipViewModel SelectedChamp
        {
            get => _selectedChamp;
            set
            {
                _selectedChamp = value;
                NotifyOfPropertyChange(nameof(SelectedChamp));
                // Every item is updated, so only the item that is the same instance as the new
                // value is marked, and a null value clears all marks.
                foreach (var champ in Champs)
                {
                    champ.ItemSelected = champ == value;
                }

                if (value != null)
                {
                    // The table view model is resolved once, on the first non-null selection, and
                    // reused for every later selection.
                    if (_champTableViewModel == null)
                    {
                        _champTableViewModel = _serviceLocator.RootResolutionContext.Resolve<ChampionshipTableViewModel>();
                    }
                    ActivateItemAsync(_champTableViewModel);
                    // The table is activated first, then reloaded for the new championship's id
                    // and name without awaiting.
                    _champTableViewModel.Initialize(value.ChampionshipId, value.Name).NotAwaited(_logger);

                }
                else
                {
                    // A null selection deactivates the table with close set to true but keeps the
                    // reference, so the next selection reactivates that same instance.
                    if (_champTableViewModel != null)
                    {
                        DeactivateItemAsync(_champTableViewModel, true);
                    }
                }

            }
        }

        /// <summary>
        /// Both are assigned in OnActivateAsync and disposed in OnDeactivateAsync.
        /// </summary>
        IDisposable _champAddedSubscription;
        IDisposable _champChangedSubscription;

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);

            _flyouts.ForEach(vm => _messenger.Send(new RegisterFlyout { FlyoutViewModel = vm }));
            // ObserveOn marshals notifications onto the dispatcher scheduler so Champs is only
            // changed there.
            _champAddedSubscription = _timingServiceClient.ChampionshipAdded
                                                          .ObserveOn(_dispatcherScheduler)
                                                          .Subscribe(m => { OnChampionshipAdded(m.NewChampionshipInfo); });

            // Any update triggers a full reload instead of patching one entry; LoadChampionships
            // catches and logs its own exceptions.
            _champChangedSubscription = _timingServiceClient.ChampionshipUpdated
                                                            .ObserveOn(_dispatcherScheduler)
                                                            .Subscribe(async m => { await LoadChampionships(); });

            // The initial load runs after subscribing; ids already in Champs are skipped by both
            // the add handler and the merge, so a championship reported both ways appears once.
            await LoadChampionships();
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            // Ending the subscriptions stops service notifications from changing Champs while the
            // module is inactive.
            _champAddedSubscription.SafeDispose();
            _champChangedSubscription.SafeDispose();
            _flyouts.ForEach(vm => _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));
        }

        private void OnChampionshipAdded(ObriNoService.Contracts.Dto.ChampionshipInfo newChampionshipInfo)
        {
            // An id already present is ignored, so repeated add notifications never duplicate a
            // row.
            if (Champs.FirstOrDefault(c => c.ChampionshipId == newChampionshipInfo.ChampionshipId) == null)
            {
                // A new championship goes to the top of a non-empty list; an empty list just
                // receives it as its only item.
                if (Champs.Any())
                {
                    Champs.Insert(0, CreateChampionshipViewModel(newChampionshipInfo));
                }
                else
                {
                    Champs.Add(CreateChampionshipViewModel(newChampionshipInfo));
                }
            }
        }

        /// <summary>
        /// Merges the service's current list into Champs without replacing it: unreturned rows are
        /// removed, returned ones updated or appended, then the selection is restored. A result
        /// without Success leaves everything unchanged, and exceptions are logged, never rethrown.
        /// </summary>
        private async Task LoadChampionships()
        {

            try
            {

                // The selection is captured before the await because the merge below can remove
                // the selected row.
                var currentSelection = SelectedChamp;
                var champs = await _timingServiceClient.GetChampionships(ShowArchived);

                if (champs.Success)
                {
                    // remove champs that are no longer returned
                    foreach (var removedChamp in Champs.Where(c => champs.Championships.All(x => x.ChampionshipId != c.ChampionshipId)).ToList())
                    {
                        Champs.Remove(removedChamp);
                    }

                    // Update existing ones and add in the new ones
                    foreach (var c in champs.Championships.OrderBy(x => x.Archived).ThenByDescending(x => x.ChampionshipId))
                    {
                        var existing = Champs.FirstOrDefault(x => x.ChampionshipId == c.ChampionshipId);
                        if (existing != null)
                        {
                            existing.Name = c.ChampionshipName;
                            existing.ClassId = c.RaceClass.RaceClassId;
                            existing.ClassCode = c.RaceClass.Code;
                            existing.ClassName = c.RaceClass.Name;
                            existing.Archived = c.Archived;
                        }
                        else
                        {
                            Champs.Add(CreateChampionshipViewModel(c));
                        }
                    }


                    // Reassigning through the property re-initializes the table with the possibly
                    // renamed championship; if the selected row was removed, the result is null,
                    // which deselects everything and closes the table.
                    if (currentSelection != null)
                    {
                        var result = Champs.FirstOrDefault(c => c.ChampionshipId == currentSelection.ChampionshipId);
                        SelectedChamp = result;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load championships", ex);
            }
        }

        /// <summary>
        /// Uses the same field mapping as the update branch of LoadChampionships, so a change here
        /// should be mirrored there.
        /// </summary>
        private static ChampionshipViewModel CreateChampionshipViewModel(ObriNoService.Contracts.Dto.ChampionshipInfo c)
        {
            return new ChampionshipViewModel
            {
                ChampionshipId = c.ChampionshipId,
                Name = c.ChampionshipName,
                ClassId = c.RaceClass.RaceClassId,
                ClassCode = c.RaceClass.Code,
                ClassName = c.RaceClass.Name,
                Archived = c.Archived
            };
        }


        /// <summary>
        /// Only shows the flyout; Champs changes afterwards through the add or update
        /// subscriptions.
        /// </summary>
        public async Task AddChampionship()
        {
            await _editChampionshipFlyout.Show(0);
        }
    }
}
