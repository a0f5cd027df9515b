/*
 * Conducts the maintenance module. It lists three navigation options; choosing one resolves the
 * matching screen from the Windsor container, activates it and hides the logo. It also keeps a
 * list of non-archived mechanics in step with the maintenance user. LoadMechanics pushes the
 * selection out through SwitchUser, and the CurrentMechanic subscription marks the matching entry.
 * While the module is active, mechanic added and updated notifications trigger reloads.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.UI.CommonViews;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification.Maintenance;
using Caliburn.Micro;
using Castle.Windsor;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceModuleViewModel : Conductor<IScreen>, IModule
    {
        private readonly IWindsorContainer _serviceLocator;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMaintenanceUser _maintenanceUser;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        /// <summary>
        /// Holds the notification subscriptions made in OnActivateAsync so that OnDeactivateAsync
        /// can dispose them; each activation adds a new pair.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        private SelectableItemViewModel _selectedKart;
        private DateTime _lastCheckDate;
        private bool _showLogo;

        public MaintenanceModuleViewModel(
            IWindsorContainer serviceLocator,
            ITimingServiceClient timingServiceClient,
            IMaintenanceUser maintenanceUser,
            IDispatcherScheduler dispatcherScheduler)
        {
            _serviceLocator = serviceLocator;
            _timingServiceClient = timingServiceClient;
            _maintenanceUser = maintenanceUser;
            _dispatcherScheduler = dispatcherScheduler;

            _subscriptions = new List<IDisposable>();

            DisplayName = "Maintenance";

            Options = new BindableCollection<SelectableItemViewModel>();
            Mechanics = new BindableCollection<MechanicViewModel>();

            ShowLogo = true;
            LastCheckDate = DateTime.Today.AddDays(-1);

            // This subscription is not kept in _subscriptions, so it stays active across
            // deactivation.
            _maintenanceUser.CurrentMechanic.Subscribe(OnMechanicChanged);
        }

        public IObservableCollection<SelectableItemViewModel> Options { get; private set; }

        public IObservableCollection<MechanicViewModel> Mechanics { get; private set; }

        public string Name => "Maintenance";

        public object Icon => new MaintenanceIconViewModel();

        public int Order => 50;

        public SelectableItemViewModel SelectedOption
        {
            get { return _selectedKart; }
            set
            {
                // Reselecting the current option does nothing, so its screen is not resolved
                // again.
                if (Equals(value, _selectedKart))
                    return;

                // Only one option has IsSelected at a time: the previous one is cleared before the
                // new one is marked.
                if (_selectedKart != null)
                    _selectedKart.IsSelected = false;

                _selectedKart = value;
                NotifyOfPropertyChange();

                if (_selectedKart != null)
                {
                    _selectedKart.IsSelected = true;

                    IScreen viewModel = null;

                    // Each option type maps to its screen by a type check. An option of any other
                    // type is marked selected but activates nothing and leaves ShowLogo unchanged.
                    if (value is KartsSelectionViewModel)
                        viewModel = _serviceLocator.Resolve<KartsViewModel>();

                    if (value is MaintenanceOverviewSelectionItemViewModel)
                        viewModel = _serviceLocator.Resolve<MaintenanceOverviewViewModel>();

                    if (value is MaintenanceSettingsSelectionViewModel)
                        viewModel = _serviceLocator.Resolve<MaintenanceSettingsViewModel>();

                    if (viewModel != null)
                    {
                        // A property setter cannot await, so activation is only started, and the
                        // logo is hidden at once.
                        ActivateItemAsync(viewModel);
                        ShowLogo = false;
                    }
                }
            }
        }

        public bool ShowLogo
        {
            get { return _showLogo; }
            set
            {
                _showLogo = value;
                NotifyOfPropertyChange(nameof(ShowLogo));
            }
        }

        public DateTime LastCheckDate
        {
            get { return _lastCheckDate; }
            set
            {
                if (value.Equals(_lastCheckDate))
                    return;

                _lastCheckDate = value;
                NotifyOfPropertyChange(nameof(LastCheckDate));
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // The overview option is added first, so selecting Options.First() opens the overview
            // screen before mechanics load.
            Options.Clear();
            Options.Add(new MaintenanceOverviewSelectionItemViewModel());
            Options.Add(new KartsSelectionViewModel());
            Options.Add(new MaintenanceSettingsSelectionViewModel());

            SelectedOption = Options.First();

            await LoadMechanics();
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);

            // Handlers run on the dispatcher scheduler because LoadMechanics changes the bound
            // Mechanics collection. Each notification starts a reload without waiting for earlier
            // ones.
            _subscriptions.AddRange(new[]
            {
                _timingServiceClient.Maintenance.MechanicAdded
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await LoadMechanics(); }),
                _timingServiceClient.Maintenance.MechanicUpdated
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await LoadMechanics(); }),
            });
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);

            while (_subscriptions.Count > 0)
            {
                _subscriptions[_subscriptions.Count - 1].Dispose();
                _subscriptions.RemoveAt(_subscriptions.Count - 1);
            }
        }

        private async Task LoadMechanics()
        {
            // Remembers the selected mechanic's id before the list is rebuilt; with nothing
            // selected this is 0.
            var selectedMechanic = Mechanics.Where(m => m.Selected).Select(m => m.Id).FirstOrDefault();

            var response = await _timingServiceClient.Maintenance.GetMechanics();

            // On a failed response the current list is kept, but the selection is still pushed
            // below.
            if (response.Success)
            {
                Mechanics.Clear();

                // Archived mechanics are skipped. If id 3 was selected and is still returned
                // unarchived, its new model is selected again.
                foreach (var mechanic in response.Mechanics.Where(m => m.Archived == false))
                {
                    var model = new MechanicViewModel(mechanic.MechanicId, mechanic.Name, mechanic.Archived);
                    model.Selected = mechanic.MechanicId == selectedMechanic;

                    Mechanics.Add(model);
                }
            }

            var selected = Mechanics.FirstOrDefault(m => m.Selected);
            // With no selected mechanic, a placeholder with id 0 and an empty name goes to
            // SwitchUser.
            SelectMechanic(selected ?? new MechanicViewModel(0, "", false));
        }

        public void SelectMechanic(MechanicViewModel selected)
        {
            _maintenanceUser.SwitchUser(new Mechanic(selected.Id, selected.Name));
        }

        /// <summary>
        /// Mirrors the maintenance user's mechanic into the list by id; if no entry matches, every
        /// entry is deselected.
        /// </summary>
        private void OnMechanicChanged(Mechanic mechanic)
        {
            foreach (var current in Mechanics)
            {
                current.Selected = current.Id == mechanic.Id;
            }
        }
    }
}
