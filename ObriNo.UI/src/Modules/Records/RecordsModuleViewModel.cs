/*
 * Presents lap records by race class for a chosen track. Initialization loads tracks, and the
 * selected track then triggers a concurrent load of classes and records. That load builds one
 * ClassRecordInfo per class and per allowed subclass. Selecting a row initializes and activates a
 * single reused ClassTrackRecordsViewModel. Live add, update and delete notifications are observed
 * on the dispatcher, patch the matching row's Records, and pass the new array to the active detail
 * view when its key matches. The print options flyout is registered while the module is active and
 * unregistered on deactivation.
 */
namespace ObriNo.UI.Modules.Records
{
    using System;
    using System.Threading;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading.Tasks;

    using ObriNo.Core;
    using ObriNo.Core.Extensions;
    using ObriNo.Core.Infrastructure.Logging;
    using ObriNo.UI.Infrastructure;
    using ObriNo.UI.Messages;
    using ObriNoService.Client;

    using Caliburn.Micro;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Contracts.Notification;
    using System.Collections.Generic;
    using ObriNo.Core.Model;
    using ObriNo.UI.CommonViews.Flyouts;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Command.Reports;

    /// <summary>
    /// Acts as a conductor with one active item, which is always the same lazily created
    /// ClassTrackRecordsViewModel or nothing.
    /// </summary>
    public class RecordsModuleViewModel
        : Conductor<ClassTrackRecordsViewModel>.Collection.OneActive
        , IModule
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        private TrackInfo _selectedTrack;
        private ClassRecordInfo _selectedClasse;
        private ClassTrackRecordsViewModel _classRecordsViewModel;
        /// <summary>
        /// Is incremented at the start of each LoadClasses call. If the value has moved on by the
        /// time the service calls finish, that load drops its results. For example, selecting track
        /// 1 (version 1) and then track 2 (version 2) before track 1's calls finish makes load 1
        /// return without filling Classes.
        /// </summary>
        private int _loadClassesVersion;

        public RecordsModuleViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler,
            IPrintOptionsFlyoutViewModel printOptionsFlyout, IMessenger messenger, ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _printOptionsFlyout = printOptionsFlyout;
            _messenger = messenger;
            _logger = logger;

            Tracks = new BindableCollection<TrackInfo>();
            Classes = new BindableCollection<ClassRecordInfo>();
        }

        public string Name
        {
            get { return "Records"; }
        }
        public object Icon
        {
            // A new icon view model is returned on every read.
            get { return new RecordsIconViewModel(); }
        }

        public int Order
        {
            get { return 80; }
        }

        public IObservableCollection<TrackInfo> Tracks { get; }
        public IObservableCollection<ClassRecordInfo> Classes { get; }

        public TrackInfo SelectedTrack
        {
            get
            {
                return _selectedTrack;
            }
            // Has no equality check, so assigning the same track again reloads its classes. A null
            // track passes 0, which makes LoadClasses only clear the list.
            set
            {
                _selectedTrack = value;

                NotifyOfPropertyChange("SelectedTrack");
                LoadClasses(SelectedTrack == null ? 0 : SelectedTrack.TrackId).NotAwaited(_logger);
            }
        }

        public ClassRecordInfo SelectedClasse
        {
            get
            {
                return _selectedClasse;
            }
            // Moves the ItemSelected flag from the previous row to the new one. A non-null value
            // requires SelectedTrack to be set, because its TrackId is passed to the detail view.
            set
            {
                if (_selectedClasse is not null)
                {
                    _selectedClasse.ItemSelected = false;
                }

                _selectedClasse = value;
                if (value is not null)
                {
                    // The detail view is created once and re-initialized for each selection.
                    // Initialization and activation are started without being awaited, so the
                    // detail view may still be loading after this setter returns.
                    _classRecordsViewModel ??= new ClassTrackRecordsViewModel(_timingServiceClient);
                    _classRecordsViewModel.Initialize(value.Key, SelectedTrack.TrackId, value.Class.RaceClassId, value.SubClass, value.ClassName, value.Class.AllowPersonalTransponders, value.Records).NotAwaited(_logger);
                    ActivateItemAsync(_classRecordsViewModel);

                    _selectedClasse.ItemSelected = true;
                }
                else
                {
                    // Clearing the selection deactivates the detail view.
                    ActivateItemAsync(null);
                }

                NotifyOfPropertyChange("SelectedClasse");
            }
        }

        /// <summary>
        /// The three subscriptions are made once here. ObserveOn the dispatcher scheduler keeps the
        /// handlers, which change Classes and bound properties, on the UI thread.
        /// </summary>
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            LoadTracks().NotAwaited(_logger);

            _timingServiceClient.TrackRecordAdded.ObserveOn(_dispatcherScheduler).Subscribe(x => OnTrackRecordAdded(x.NewTrackRecordInfo));
            _timingServiceClient.TrackRecordUpdated.ObserveOn(_dispatcherScheduler).Subscribe(x => OnTrackRecordUpdated(x.NewTrackRecordInfo));
            _timingServiceClient.TrackRecordDeleted.ObserveOn(_dispatcherScheduler).Subscribe(x => OnTrackRecordDeleted(x.TrackRecordId));
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // The print flyout is registered before base activation and unregistered before base
            // deactivation, so it is available only while this module is active.
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _printOptionsFlyout });

            await base.OnActivateAsync(cancellationToken);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _printOptionsFlyout });

            await base.OnDeactivateAsync(close, cancellationToken);
        }

        /// <summary>
        /// Appends the record by assigning a new array, which makes the row recompute its best
        /// record. Records whose ClassKey matches no listed row are ignored.
        /// </summary>
        private void OnTrackRecordAdded(TrackRecordInfo trackRecordInfo)
        {
            var classRecordInfo = Classes.FirstOrDefault(x => x.Key == trackRecordInfo.ClassKey);
            if (classRecordInfo != null)
            {
                classRecordInfo.Records = classRecordInfo.Records.Concat([trackRecordInfo]).ToArray();

                OnRecordsChanged(classRecordInfo.Key, classRecordInfo.Records);
            }
        }

        /// <summary>
        /// Changes the existing record object in place, which bypasses the Records setter.
        /// RefreshRecord is therefore called directly. If no record has a matching id, the row is
        /// still refreshed and forwarded unchanged.
        /// </summary>
        private void OnTrackRecordUpdated(TrackRecordInfo trackRecordInfo)
        {
            var classRecordInfo = Classes.FirstOrDefault(x => x.Key == trackRecordInfo.ClassKey);
            if (classRecordInfo != null)
            {
                var existing = classRecordInfo.Records.FirstOrDefault(x => x.TrackRecordId == trackRecordInfo.TrackRecordId);
                if (existing != null)
                {
                    existing.LapTime = trackRecordInfo.LapTime;
                    existing.CompetitorName = trackRecordInfo.CompetitorName;
                    existing.WhenSet = trackRecordInfo.WhenSet;
                }

                classRecordInfo.RefreshRecord();

                OnRecordsChanged(classRecordInfo.Key, classRecordInfo.Records);
            }
        }

        /// <summary>
        /// The delete notification carries only the record id, so every row's records are searched
        /// to find the owning row.
        /// </summary>
        private void OnTrackRecordDeleted(int trackRecordId)
        {
            var classRecordInfo = Classes.FirstOrDefault(x => x.Records.Any(r => r.TrackRecordId == trackRecordId));
            if (classRecordInfo != null)
            {
                classRecordInfo.Records = classRecordInfo.Records.Where(x => x.TrackRecordId != trackRecordId).ToArray();

                OnRecordsChanged(classRecordInfo.Key, classRecordInfo.Records);
            }
        }

        /// <summary>
        /// Passes the new records on only when the active detail view shows the same class key;
        /// otherwise, the detail view reloads them when it is next initialized.
        /// </summary>
        private void OnRecordsChanged(string key, TrackRecordInfo[] records)
        {
            var vm = ActiveItem;
            if (vm?.Key == key)
            {
                vm.UpdateRecords(records);
            }
        }

        /// <summary>
        /// Clearing SelectedTrack first also clears Classes through LoadClasses(0). Exceptions are
        /// swallowed, and an unsuccessful response leaves Tracks empty.
        /// </summary>
        private async Task LoadTracks()
        {
            try
            {
                SelectedTrack = null;
                Tracks.Clear();

                var tracksResponse = await _timingServiceClient.GetTracks(false);
                if (tracksResponse.Success)
                {
                    // The placeholder is added only when there are two or more tracks, so it
                    // becomes the first selection and no classes load until the user picks one.
                    // With a single track, that track is selected immediately and its classes
                    // load.
                    if (tracksResponse.Tracks.Count() > 1)
                    {
                        Tracks.Add(new TrackInfo { Name = "<select track>" });
                    }
                    Tracks.AddRange(tracksResponse.Tracks);

                    SelectedTrack = Tracks.FirstOrDefault();
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task LoadClasses(int trackId)
        {
            try
            {
                // The version is taken before the selection and list are cleared, so any earlier
                // load still in flight is already stale.
                var version = ++_loadClassesVersion;
                SelectedClasse = null;
                Classes.Clear();

                if (trackId > 0)
                {
                    // Start both calls concurrently
                    var getClasses = _timingServiceClient.GetRaceClasses(true);
                    var getRecords = _timingServiceClient.GetTrackRecords(trackId);

                    // Wait for both to complete
                    await Task.WhenAll(getClasses, getRecords);

                    // A newer load has started since this one; its results replace these.
                    if (version != _loadClassesVersion)
                    {
                        return;
                    }

                    // Access results
                    var classesResult = getClasses.Result;
                    var recordsResult = getRecords.Result;

                    // Groups records by ClassKey so each generated row key below can find its
                    // records in one lookup.
                    var recordsByClassKey = recordsResult.Records.ToLookup(x => x.ClassKey)
                                                            .ToDictionary(x => x.Key, x => x.ToList());

                    // Creates, for each class, a base entry keyed by the RaceClassId alone with an
                    // empty subclass. When subclass records are allowed and subclasses exist, it
                    // also creates one entry per subclass code, keyed "id (code)". For example,
                    // class 5 with subclasses A and B gives keys "5", "5 (A)" and "5 (B)".
                    // Archived classes sort first, then by id and key. Archived entries survive
                    // only if they hold a record.
                    var allClassRecords = classesResult.Classes
                                                    .SelectMany(x => new[] { (cls: x, key: x.RaceClassId.ToString(), sc: string.Empty) }
                                                                    .Concat((!x.AllowSubClassLapRecords || x.SubClasses == null || x.SubClasses.Length == 0
                                                                        ? Enumerable.Empty<string>()
                                                                        : x.SubClasses.Select(sc => sc.Code))
                                                                    .Select(sc => (cls: x, key: $"{x.RaceClassId} ({sc})", sc: sc))))
                                                    .OrderByDescending(x => x.cls.IsArchived)
                                                    .ThenBy(x => x.cls.RaceClassId)
                                                    .ThenBy(x => x.key)
                                                    .Select(r =>
                                                    {
                                                        // A key with no records gets an empty array, which
                                                        // makes RefreshRecord set the row to "no record".
                                                        var records = recordsByClassKey.TryGetValue(r.key, out var list) ? list : new List<TrackRecordInfo>();

                                                        return new ClassRecordInfo
                                                        {
                                                            Key = r.key,
                                                            Class = r.cls,
                                                            SubClass = r.sc,
                                                            Records = records.ToArray(),
                                                        };
                                                    })
                                                    .Where(x => x.HasRecord || !x.Class.IsArchived)
                                                    .ToList();

                    // Rows with a record are listed fastest first, followed by rows without a
                    // record in their earlier order.
                    Classes.AddRange(allClassRecords.Where(x => x.LapTime > TimeStamp.Zero).OrderBy(x => x.LapTime)
                        .Concat(allClassRecords.Where(x => x.LapTime == TimeStamp.Zero)));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the print options flyout. Its callback prints the records of whatever track is
        /// selected when the callback runs, so SelectedTrack must not be null at that point.
        /// Exceptions from showing or printing are swallowed.
        /// </summary>
        public async Task PrintRecords()
        {
            try
            {
                await _printOptionsFlyout.Show("Records", ReportTypeInfo.Unspecified, true, null, async (pdf, copies) => await _timingServiceClient.Reports.PrintTrackRecords([SelectedTrack.TrackId], pdf, copies));
            }
            catch (Exception)
            {
            }
        }
    }
}
