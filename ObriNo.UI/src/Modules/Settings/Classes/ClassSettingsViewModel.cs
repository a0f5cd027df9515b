/*
 * Lists race classes on a settings screen and opens a detail view for the chosen one. The list is
 * loaded from the timing service on initialization and again whenever ShowArchived changes, sorted
 * by name. After the first load, two service event streams are moved onto the dispatcher: one
 * updates existing entries in place, the other inserts new ones in name order. Choosing an entry
 * through SelectedClasse moves the ItemSelected flag and resolves a ClassDetailsViewModel for it,
 * which the conductor activates.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using Caliburn.Micro;
using ObriNo.Core.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Classes
{
    /// <summary>
    /// Has at most one active ClassDetailsViewModel at a time, the detail view for the current
    /// selection.
    /// </summary>
    public class ClassSettingsViewModel : Conductor<ClassDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private ClassViewModel _selectedClass;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private IDisposable _classChangedSubscription;
        private IDisposable _classAddedSubscription;
        private bool _showArchived;

        public ClassSettingsViewModel(ITimingServiceClient timingServiceClient, IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler, ITimingSettings timingSettings)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            // When the mode has the Corporate flag the screen is titled "Kart types", otherwise
            // "Classes".
            DisplayName = timingSettings.Mode.HasFlag(SystemMode.Corporate) ? "Kart types" : "Classes";
            Classes = new BindableCollection<ClassViewModel>();
        }

        public int Order => 30;
        public bool Show => true;

        public IObservableCollection<ClassViewModel> Classes { get; private set; }


        public ClassViewModel SelectedClasse
        {
            get { return _selectedClass; }
            set
            {
                // Clears the old entry's flag first so that only one row shows as selected.
                if (_selectedClass != null)
                {
                    _selectedClass.ItemSelected = false;
                }

                _selectedClass = value;

                if (value != null)
                {
                    // Passes the class id and the shared Classes collection as named arguments to
                    // the resolver; for the blank entry from AddClass the id is 0, the int
                    // default.
                    var classDetailsViewModel = _resolutionContext.Resolve<ClassDetailsViewModel>(new
                    {
                        value.RaceClassId,
                        allClasses = Classes
                    });

                    // This is not awaited, so the setter returns before activation finishes.
                    ActivateItemAsync(classDetailsViewModel);

                    _selectedClass.ItemSelected = true;
                }
            }
        }

        public bool ShowArchived
        {
            get { return _showArchived; }
            set
            {
                _showArchived = value;
                NotifyOfPropertyChange(nameof(ShowArchived));
                // The load is not awaited, so the setter returns while the list may still hold the
                // old results; the empty continuation runs only if the load faults.
                LoadClasses().ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            await LoadClasses();

            // ObserveOn runs the handlers on the dispatcher so the bound Classes collection
            // changes on the UI thread. Updates for a class not in the list, such as an archived
            // one hidden while ShowArchived is false, are dropped.
            _classChangedSubscription = _timingServiceClient.RaceClassUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var classEntry = Classes.FirstOrDefault(t => t.RaceClassId == x.RaceClassId);
                    if (classEntry != null)
                    {
                        classEntry.Code = x.NewRaceClassInfo.Code;
                        classEntry.ClassName = x.NewRaceClassInfo.Name;
                        classEntry.IsArchived = x.NewRaceClassInfo.IsArchived;
                        classEntry.NumberPlateColour = x.NewRaceClassInfo.NumberBgColour;
                        classEntry.NumberPlateTextColour = x.NewRaceClassInfo.NumberFgColour;
                    }
                });

            _classAddedSubscription = _timingServiceClient.RaceClassAdded
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var newClassViewModel = new ClassViewModel
                    {
                        RaceClassId = x.NewRaceClassInfo.RaceClassId,
                        Code = x.NewRaceClassInfo.Code,
                        ClassName = x.NewRaceClassInfo.Name,
                        IsArchived = x.NewRaceClassInfo.IsArchived,
                        NumberPlateColour = x.NewRaceClassInfo.NumberBgColour,
                        NumberPlateTextColour = x.NewRaceClassInfo.NumberFgColour
                    };

                    // Inserts before the first name that is equal or greater, ignoring case, so
                    // "privenex" goes ahead of an existing "Privenex".
                    var added = false;
                    // Example: with "Alpha" and "Gamma" listed, adding "beta" skips index 0,
                    // inserts at index 1, ahead of "Gamma"; if every name sorts lower, the loop
                    // ends and Add appends it.
                    for (var i = 0; i < Classes.Count; i++)
                    {
                        if (String.Compare(Classes[i].ClassName, x.NewRaceClassInfo.Name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Classes.Insert(i, newClassViewModel);
                        added = true;
                        break;
                    }

                    if (!added)
                    {
                        Classes.Add(newClassViewModel);
                    }
                });
        }

        private async Task LoadClasses()
        {
            // Archived classes come back only when ShowArchived is true.
            var loadClassesResponse = await _timingServiceClient.GetRaceClasses(ShowArchived);
            // If the response is not successful, the current list stays as it is.
            if (loadClassesResponse.Success)
            {
                Classes.Clear();
                Classes.AddRange(loadClassesResponse.Classes.OrderBy(x => x.Name).Select(c =>
                    new ClassViewModel
                    {
                        RaceClassId = c.RaceClassId,
                        Code = c.Code,
                        ClassName = c.Name,
                        IsArchived = c.IsArchived,
                        NumberPlateColour = c.NumberBgColour,
                        NumberPlateTextColour = c.NumberFgColour
                    }));
            }
        }

        /// <summary>
        /// Selects a blank ClassViewModel that is not added to Classes, so its detail view gets id
        /// 0.
        /// </summary>
        public void AddClass()
        {
            SelectedClasse = new ClassViewModel();
        }
    }
}
