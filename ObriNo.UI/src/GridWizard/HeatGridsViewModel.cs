/*
 * Drives a heat-grid wizard screen. It loads an event's heat groups from the timing service into
 * Classes, tracks which groups the user selects, and picks a grid-settings view model for the
 * chosen grid type. Initialize sets the event id and loads; OnActivate loads again and registers
 * the print-options flyout, which OnDeactivate unregisters. A change to SelectedGroups or to
 * SelectedGridType reruns ShowRaceTypeGridOptions. That method passes the flattened groups, the
 * service client and the flyout to the mapped settings view model, or clears GridSettings when
 * nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using IMessenger = ObriNo.Core.IMessenger;

namespace ObriNo.UI.GridWizard
{
    public class HeatGridsViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyoutViewModel;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Starts at 0, and LoadClasses does nothing while it is not positive, so no service call
        /// is made until Initialize receives a positive id.
        /// </summary>
        private int _eventId;
        private IGridSettingsViewModel _gridSettings;
        private string _selectedGridType;

        private const string RandomHeats = "Random heats";
        private const string TwoHeatsTwoFinals = "2 heats, 2 finals";

        /// <summary>
        /// Maps each grid type label to the settings view model that configures it; a selected type
        /// with no entry leaves GridSettings as it was.
        /// </summary>
        private readonly Dictionary<string, IGridSettingsViewModel> _gridTypeMap;

        public HeatGridsViewModel(
            ITimingServiceClient timingServiceClient,
            IPrintOptionsFlyoutViewModel printOptionsFlyoutViewModel,
            IMessenger messenger)
        {
            _timingServiceClient = timingServiceClient;
            _printOptionsFlyoutViewModel = printOptionsFlyoutViewModel;
            _messenger = messenger;

            GridTypes = new BindableCollection<string>
            {
                RandomHeats
            };

            // The setter runs ShowRaceTypeGridOptions here while SelectedGroups is still null, so
            // its null check takes the else branch and GridSettings stays null.
            SelectedGridType = GridTypes.FirstOrDefault();
            Classes = new BindableCollection<HeatGroupInfo>();

            _gridTypeMap = new Dictionary<string, IGridSettingsViewModel>
            {
                {RandomHeats, new RandomGridSettingsViewModel(ClearClassSelections)}
            };

            SelectedGroups = new BindableCollection<HeatGroupInfo>();
            // Any add, remove or clear rebuilds the grid settings, so the Clear and AddRange in
            // LoadClasses each trigger it.
            SelectedGroups.CollectionChanged += (sender, args) => ShowRaceTypeGridOptions();
        }

        public async Task Initialize(int eventId)
        {
            // A repeated call with the same id skips the reload, though OnActivate still reloads
            // on each activation.
            if (_eventId == eventId)
                return;

            _eventId = eventId;

            await LoadClasses();
        }

        /// <summary>
        /// Being async void, an exception from LoadClasses here cannot be awaited or caught by the
        /// caller.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();

            // Paired with UnregisterFlyout in OnDeactivate, so the flyout is registered only while
            // this screen is active.
            _messenger.Send(new Messages.RegisterFlyout {FlyoutViewModel = _printOptionsFlyoutViewModel});

            await LoadClasses();
        }

        private async Task LoadClasses()
        {
            if (_eventId > 0)
            {
                var classListResult = await _timingServiceClient.GetHeatGroups(_eventId);
                // On a failed result, the existing Classes and selections are left untouched.
                if (classListResult.Success)
                {
                    Classes.Clear();
                    SelectedGroups.Clear();

                    foreach (var @class in classListResult.Groupings)
                    {
                        Classes.Add(@class);
                    }

                    // A single group is selected automatically, and through CollectionChanged its
                    // grid settings appear at once.
                    if (Classes.Count == 1)
                    {
                        SelectedGroups.AddRange(Classes);
                    }
                }
            }
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            _messenger.Send(new Messages.UnregisterFlyout {FlyoutViewModel = _printOptionsFlyoutViewModel});
        }

        private void ShowRaceTypeGridOptions()
        {
            // A null or empty selection clears GridSettings, which makes ShowInfoMessage true.
            if (SelectedGridType != null && SelectedGroups != null && SelectedGroups.Any())
            {
                if (_gridTypeMap.TryGetValue(SelectedGridType, out var grid))
                {
                    GridSettings = grid;
                    // Each HeatGroupInfo's Groups are flattened into one array, so selecting
                    // classes with 2 and 3 groups passes 5 entries; the same cached settings
                    // instance is initialized again on every selection change.
                    grid.Initialize(_eventId, SelectedGroups.SelectMany(x => x.Groups).ToArray(), _timingServiceClient,
                        _printOptionsFlyoutViewModel);
                }
            }
            else
            {
                GridSettings = null;
            }
        }

        /// <summary>
        /// Handed to RandomGridSettingsViewModel as a callback; the explicit Clear empties the
        /// selection even when LoadClasses changes nothing because the id is not positive or the
        /// request fails.
        /// </summary>
        private async Task ClearClassSelections()
        {
            SelectedGroups.Clear();
            await LoadClasses();
        }

        public IObservableCollection<string> GridTypes { get; private set; }
        public IObservableCollection<HeatGroupInfo> Classes { get; private set; }
        public IObservableCollection<HeatGroupInfo> SelectedGroups { get; private set; }

        public string SelectedGridType
        {
            get => _selectedGridType;
            set
            {
                if (Set(ref _selectedGridType, value))
                    ShowRaceTypeGridOptions();
            }
        }

        public IGridSettingsViewModel GridSettings
        {
            get => _gridSettings;
            private set
            {
                // ShowInfoMessage is derived from GridSettings, so its change is raised by hand
                // after every assignment.
                Set(ref _gridSettings, value);
                NotifyOfPropertyChange(nameof(ShowInfoMessage));
            }
        }

        public bool ShowInfoMessage => GridSettings == null;
    }
}
