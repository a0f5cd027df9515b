/*
 * Drives the Points settings page. It loads point schemes from the timing service, sorted by name,
 * and filtered by whether archived schemes are shown. It conducts one PointDetailsViewModel at a
 * time. Selecting a row, or adding one, resolves a details screen for that scheme id and activates
 * it. Added and updated notifications are moved onto the dispatcher scheduler. They insert new
 * rows in name order or rename existing rows.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Points
{
    public class PointSettingsViewModel : Conductor<PointDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;

        private PointSchemeViewModel _selectedPoints;
        private IDisposable _pointSchemeChangedSubscription;
        private IDisposable _pointSchemeAddedSubscription;

        public PointSettingsViewModel(ITimingServiceClient timingServiceClient,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler,
            ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;

            Points = new BindableCollection<PointSchemeViewModel>();
            DisplayName = "Points";
        }

        public int Order => 50;

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // The setter starts its own, unawaited reload in addition to the awaited one that
            // follows.
            ShowArchived = false;
            await LoadPointSchemes();

            // Only the displayed name is refreshed here. The open details screen receives the full
            // update through its own subscription.
            _pointSchemeChangedSubscription = _timingServiceClient.PointSchemeUpdated.ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                var point = Points.FirstOrDefault(p => p.PointSchemeId == x.PointSchemeId);
                if (point != null)
                {
                    point.PointSchemeName = x.NewPointSchemeInfo.PointSchemeName;
                }
            });

            _pointSchemeAddedSubscription = _timingServiceClient.PointSchemeAdded.ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                var newItem = new PointSchemeViewModel()
                {
                    PointSchemeId = x.PointSchemeId,
                    PointSchemeName = x.PointSchemeName
                };

                // Inserts before the first row whose name compares equal or greater, ignoring
                // case. This keeps the list sorted. For example, adding "Club" to [ "Alpha",
                // "Delta" ] places it at index 1. A name later than every row is appended.
                for (int i = 0; i < Points.Count; i++)
                {
                    if (string.Compare(Points[i].PointSchemeName, x.PointSchemeName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Points.Insert(i, newItem);
                        return;
                    }
                }

                Points.Add(newItem);
            });
        }

        public bool Show => true;

        private async Task LoadPointSchemes()
        {
            // A failed call leaves the current list as it is.
            var result = await _timingServiceClient.GetPointSchemes(ShowArchived);
            if (result.Success)
            {
                Points.Clear();
                Points.AddRange(result.PointSchemes
                    .OrderBy(x => x.PointSchemeName)
                    .Select(p => new PointSchemeViewModel()
                    {
                        PointSchemeId = p.PointSchemeId,
                        PointSchemeName = p.PointSchemeName
                    }));
            }
        }

        public IObservableCollection<PointSchemeViewModel> Points { get; private set; }

        public PointSchemeViewModel SelectedPoint
        {
            get => _selectedPoints;
            set
            {
                // Clears the flag on the previous row before switching, so only one row is marked
                // selected.
                if (_selectedPoints != null)
                    _selectedPoints.ItemSelected = false;

                _selectedPoints = value;

                if (value != null)
                {
                    // The anonymous object supplies the details constructor's pointSchemeId
                    // argument by name. An id of 0 makes that screen start blank as a new scheme.
                    var details = _resolutionContext.Resolve<PointDetailsViewModel>(
                        new { pointSchemeId = value.PointSchemeId });
                    ActivateItemAsync(details);

                    _selectedPoints.ItemSelected = true;
                }
            }
        }

        public void AddPointScheme()
        {
            // A fresh row has PointSchemeId 0, so the details screen opens empty for adding. The
            // row is not added to Points.
            SelectedPoint = new PointSchemeViewModel();
        }

        private bool _showArchived;

        public bool ShowArchived
        {
            get => _showArchived;
            set
            {
                _showArchived = value;
                NotifyOfPropertyChange("ShowArchived");

                // The reload runs without being awaited, and NotAwaited hands it the logger.
                LoadPointSchemes().NotAwaited(_logger);
            }
        }
    }
}
