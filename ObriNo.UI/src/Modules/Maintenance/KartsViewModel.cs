/*
 * Keeps a list of kart rows filled from the timing service and a detail view for the selected
 * kart, shown as the conductor's active item. On initialize it subscribes to kart added and kart
 * updated notifications, marshalled onto the dispatcher, then loads transponders and karts in that
 * order, because each row's short code is looked up in the transponder map when the row is built.
 * The rows stay sorted by race class id, then by number using the shared comparer. Turning
 * archived karts on or off reloads the whole list. The print options flyout is registered while
 * the screen is active.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Comparers;
using ObriNo.Core.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Maintenance
{
    public class KartsViewModel : Conductor<KartDetailViewModel>
    {
        private readonly IResolutionContext _resolutionContext;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Shared by the full load in LoadKarts and the insertion walk in OnKartAdded, so both
        /// place numbers within a class in the same order.
        /// </summary>
        private static readonly NumberComparer _numberComparer = new NumberComparer();

        public KartsViewModel(IServiceLocator serviceLocator,
                              ITimingServiceClient timingServiceClient,
                              IDispatcherScheduler dispatcherScheduler,
                              IPrintOptionsFlyoutViewModel printOptionsFlyout,
                              IMessenger messenger)
        {
            _resolutionContext = serviceLocator.RootResolutionContext;
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _printOptionsFlyout = printOptionsFlyout;
            _messenger = messenger;
            Karts = new BindableCollection<KartViewModel>();
        }

        public IObservableCollection<KartViewModel> Karts { get; }

        /// <summary>
        /// Maps a transponder's long number to its transponder id. It is filled by LoadTransponders
        /// and read by UpdateKart, so karts built before it is loaded, or whose transponder is
        /// missing from it, get a null TxShortCode.
        /// </summary>
        private readonly IDictionary<int, int> _transponderShortCodeMap = new Dictionary<int, int>();

        private bool _showArchived;

        public bool ShowArchived
        {
            get => _showArchived;
            set
            {
                Set(ref _showArchived, value);
                // The result of Set is not checked, so every assignment reloads, even one that
                // does not change the value. The reload is started without being awaited, so the
                // setter returns before the list is replaced.
                AsyncEx.InvokeAsync(LoadKarts);
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);
            // ObserveOn moves the handlers onto the dispatcher, so Karts is only changed from the
            // UI thread.
            _timingServiceClient.KartUpdated.ObserveOn(_dispatcherScheduler).Subscribe(OnKartChanged);
            _timingServiceClient.KartAdded.ObserveOn(_dispatcherScheduler).Subscribe(OnKartAdded);

            // Writes the backing field rather than the property, so the setter's reload does not
            // run; LoadKarts below does the single initial load with archived karts hidden.
            _showArchived = false;
            await LoadTransponders();
            await LoadKarts();
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _printOptionsFlyout});
            await base.OnActivateAsync(cancellationToken);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _printOptionsFlyout});
            await base.OnDeactivateAsync(close, cancellationToken);
        }

        private KartViewModel _selectedKart;

        public KartViewModel SelectedKart
        {
            get => _selectedKart;
            set
            {
                // Selecting the same kart again is ignored. Null always passes this check, so
                // assigning null again still resolves and activates a fresh detail view, which is
                // what AddKart relies on.
                if (value != null && Equals(value, _selectedKart))
                    return;
                if (_selectedKart != null)
                    _selectedKart.IsSelected = false;
                _selectedKart = value;
                NotifyOfPropertyChange(nameof(SelectedKart));
                // A kartId of 0 goes to the detail view whenever no kart is selected.
                var vmKartId = 0;
                if (_selectedKart != null)
                {
                    _selectedKart.IsSelected = true;
                    vmKartId = value.KartId;
                }
                // The anonymous object supplies the constructor arguments kartId and the shared
                // Karts collection. ActivateItemAsync replaces the conductor's current item, and
                // its task is not awaited.
                var vm = _resolutionContext.Resolve<KartDetailViewModel>(new {kartId = vmKartId, karts = Karts});
                ActivateItemAsync(vm);
            }
        }

        private void OnKartChanged(ObriNoService.Contracts.Notification.KartUpdated kartUpdated)
        {
            var kart = Karts.FirstOrDefault(x => x.KartId == kartUpdated.KartId);
            // A kart that is not yet listed is appended at the end without sorting, unlike in
            // OnKartAdded.
            if (kart == null)
            {
                Karts.Add(UpdateKart(new KartViewModel(), kartUpdated.NewKartInfo));
                return;
            }
            UpdateKart(kart, kartUpdated.NewKartInfo);
        }

        private void OnKartAdded(ObriNoService.Contracts.Notification.KartAdded kartAdded)
        {
            var idx = Karts.Count;
            // Walks back from the end past every row that sorts after the new kart, either by a
            // higher class id or by the same class and a number the comparer puts later, so the
            // new kart goes after all equal or earlier rows. For example, with rows of classes [1,
            // 3, 3] and a new kart of class 2, idx goes 3, 2, 1, so the insert is at 1.
            while (idx > 0 && (Karts[idx - 1].RaceClassId > kartAdded.NewKartInfo.RaceClassId || (Karts[idx - 1].RaceClassId == kartAdded.NewKartInfo.RaceClassId && _numberComparer.Compare(Karts[idx - 1].Number, kartAdded.NewKartInfo.Number) > 0)))
                idx--;

            var vm = UpdateKart(new KartViewModel(), kartAdded.NewKartInfo);

            // When no row sorts after the new kart, idx stays equal to Count and the row is
            // appended.
            if (idx == Karts.Count)
                Karts.Add(vm);
            else
                Karts.Insert(Math.Max(idx, 0), vm);
        }

        private async Task LoadTransponders()
        {
            var res = await _timingServiceClient.GetTransponders(false);
            // If the call fails, the existing map is kept unchanged.
            if (res.Success)
            {
                _transponderShortCodeMap.Clear();
                foreach (var tx in res.Transponders)
                {
                    _transponderShortCodeMap[tx.LongNumber] = tx.TransponderId;
                }
            }
        }

        private async Task LoadKarts()
        {
            var res = await _timingServiceClient.GetKarts(ShowArchived, true);
            if (res.Success)
            {
                // Takes a copy first so RemoveRange does not enumerate the collection it is
                // changing. On failure the old rows stay.
                var existing = Karts.ToList();
                Karts.RemoveRange(existing);
                Karts.AddRange(res.Karts.OrderBy(k => k.RaceClassId).ThenBy(x => x.Number, _numberComparer)
                                        .Select(k => UpdateKart(new KartViewModel(), k)));
            }
        }

        private KartViewModel UpdateKart(KartViewModel model, ObriNoService.Contracts.Dto.KartInfo kart)
        {
            model.KartId = kart.KartId;
            model.Archived = kart.Archived;
            model.IsAvailable = kart.IsAvailable;
            model.Name = kart.Name;
            model.Number = kart.Number;
            model.RaceClassId = kart.RaceClassId;
            model.RaceClassName = kart.RaceClassName;
            model.TransponderNumber = kart.TransponderNumber;
            // Null when the kart's transponder number is not a key in the map.
            model.TxShortCode = _transponderShortCodeMap.TryGetValue(kart.TransponderNumber, out var shortCode) ? shortCode : (int?) null;
            model.NumberBgColour = kart.NumberBgColour;
            model.NumberFgColour = kart.NumberFgColour;
            return model;
        }

        public void AddKart()
        {
            try
            {
                // Clearing the selection activates a detail view with kartId 0. Any exception is
                // swallowed.
                SelectedKart = null;
            }
            catch (Exception)
            {
            }
        }

        public async Task PrintKarts()
        {
            try
            {
                // The callback receives the pdf flag and the number of copies. It reads
                // ShowArchived when it runs, so the printed list matches whatever filter is on at
                // that time.
                await _printOptionsFlyout.Show("Karts",
                                               default(ObriNoService.Contracts.Dto.ReportTypeInfo),
                                               true,
                                               null,
                                               async (pdf, copies) => await _timingServiceClient.Reports.PrintKartList(ShowArchived,
                                                                                                                       pdf,
                                                                                                                       copies));
            }
            catch (Exception)
            {
            }
        }
    }
}
