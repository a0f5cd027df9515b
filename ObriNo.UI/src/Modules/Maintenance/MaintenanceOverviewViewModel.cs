/*
 * Shows the non-archived karts with their fuel and last safety check, and lets the current
 * mechanic record safety checks and refuelling for ticked karts, plus circuit checks. The mechanic
 * comes from an observable subscribed in the constructor; an Id of 0 or less disables recording
 * and shows a prompt. Activation fetches the latest circuit check, subscribes to circuit check
 * notifications, registers flyouts and loads karts, then queries maintenance info one kart at a
 * time. Deactivation clears _active, which stops that loop before its next call, and unregisters
 * and disposes everything activation added. KartSelectionViewModel is the row type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Comparers;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Maintenance.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceOverviewViewModel : ScreenEx
    {
        private readonly IMaintenanceUser _maintenanceUser;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMessenger _messenger;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        /// <summary>
        /// Flyouts in this list are registered on activate and unregistered on deactivate.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        private bool _active = false;
        private bool _canRecordCircuitChecks;
        private bool _canRecordMaintenanceChecks;
        private bool _canRecordRefuling;
        private Mechanic _currentMechanic;
        private DateTime? _lastCircuitCheck;
        private string _message;
        private static readonly NumberComparer NumberComparer = new NumberComparer();
        private string _noUserSelectedMessage;

        /// <summary>
        /// Holds the subscriptions made in OnActivate. They are disposed and cleared on deactivate,
        /// so activating again does not stack handlers.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public MaintenanceOverviewViewModel(ITimingServiceClient timingServiceClient,
                                            IMessenger messenger,
                                            IMaintenanceUser maintenanceUser,
                                            IPrintOptionsFlyoutViewModel printOptionsFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _maintenanceUser = maintenanceUser;
            _printOptionsFlyout = printOptionsFlyout;
            // This subscription is not added to _subscriptions, so it lasts for the object's
            // lifetime. The Can* flags stay false until the first mechanic arrives.
            _maintenanceUser.CurrentMechanic.Subscribe(OnCurrentMechanicChanged);
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
                                {
                                    _printOptionsFlyout
                                };
            Karts = new BindableCollection<KartSelectionViewModel>();
            CircuitCheckHistory = new BindableCollection<CircuitSafetyCheckInfo>();
        }

        public bool ShowNoUserSelectedMessage => !string.IsNullOrWhiteSpace(NoUserSelectedMessage);

        public string NoUserSelectedMessage
        {
            get => _noUserSelectedMessage;
            set
            {
                Set(ref _noUserSelectedMessage, value);
                // ShowNoUserSelectedMessage is derived from this value, so its change is raised
                // here too.
                NotifyOfPropertyChange(nameof(ShowNoUserSelectedMessage));
            }
        }

        public DateTime? LastCircuitCheck
        {
            get => _lastCircuitCheck;
            set => Set(ref _lastCircuitCheck, value);
        }

        public IObservableCollection<KartSelectionViewModel> Karts { get; }

        public IObservableCollection<CircuitSafetyCheckInfo> CircuitCheckHistory { get; }

        public bool CanRecordMaintenanceChecks {
            get => _canRecordMaintenanceChecks;
            set => Set(ref _canRecordMaintenanceChecks, value);
        }

        public bool CanRecordRefuling {
            get => _canRecordRefuling;
            set => Set(ref _canRecordRefuling, value);
        }

        public bool CanRecordCircuitChecks {
            get => _canRecordCircuitChecks;
            set => Set(ref _canRecordCircuitChecks, value);
        }

        public string Message {
            get => _message;
            set => Set(ref _message, value);
        }

        private void OnCurrentMechanicChanged(Mechanic mechanic)
        {
            _currentMechanic = mechanic;
            // Only a positive Id counts as a selected mechanic. A null message hides the prompt.
            var validMechanicSelected = _currentMechanic.Id > 0;
            NoUserSelectedMessage = validMechanicSelected ? null : "Please select a mechanic before recording checks and fueling.";
            CanRecordMaintenanceChecks = validMechanicSelected;
            CanRecordRefuling = validMechanicSelected;
            CanRecordCircuitChecks = validMechanicSelected;
        }

        protected override async void OnActivate()
        {
            try
            {
                base.OnActivate();
                // _active must be true before LoadKarts runs, or UpdateMaintenanceInfo would stop
                // at its first kart.
                _active = true;
                await GetLatestCircuitSafetyCheck();
                // Each push updates LastCircuitCheck. The subscription is added to _subscriptions
                // so deactivation removes it.
                _subscriptions.Add(_timingServiceClient.CircuitSafetyChecksComplete.Subscribe(x => {
                                                                                                  LastCircuitCheck = x.LastCheckDate;
                                                                                              }));
                _flyoutViewModels.ForEach(vm => _messenger.Send(new RegisterFlyout {FlyoutViewModel = vm}));
                await LoadKarts();
            }
            catch (Exception)
            {
            }
        }

        private async Task GetLatestCircuitSafetyCheck()
        {
            try
            {
                var res = await _timingServiceClient.GetLatestCircuitSafetyCheck();
                if (res.Success)
                {
                    // A null LatestCheck sets LastCircuitCheck to null. A null PreviousChecks
                    // leaves the history as it was; otherwise the history is replaced, newest
                    // first.
                    LastCircuitCheck = res.LatestCheck?.WhenChecked;
                    if (res.PreviousChecks != null)
                    {
                        CircuitCheckHistory.Clear();
                        CircuitCheckHistory.AddRange(res.PreviousChecks.OrderByDescending(x => x.WhenChecked));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDeactivate(bool close)
        {
            // Clearing the flag makes a running UpdateMaintenanceInfo stop before its next
            // request.
            _active = false;
            _flyoutViewModels.ForEach(vm => _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
            base.OnDeactivate(close);
        }

        private async Task LoadKarts()
        {
            try
            {
                // Passes false for the flag that KartsViewModel fills from ShowArchived, so
                // archived karts are left out. The rows are rebuilt, so any ticks are lost.
                var res = await _timingServiceClient.GetKarts(false, true);
                if (res.Success)
                {
                    Karts.Clear();

                    foreach (var k in res.Karts.OrderBy(k => k.RaceClassId).ThenBy(k => k.Number, NumberComparer))
                    {
                        Karts.Add(new KartSelectionViewModel
                                  {
                                      KartId = k.KartId,
                                      Name = k.Name,
                                      Number = k.Number,
                                      IsAvailable = k.IsAvailable,
                                      NumberBgColour = k.NumberBgColour,
                                      NumberFgColour = k.NumberFgColour
                                  });
                    }
                }

                // Runs even when GetKarts fails, and then refreshes the rows already shown.
                await UpdateMaintenanceInfo();
            }
            catch (Exception)
            {
            }
        }

        public async Task UpdateMaintenanceInfo()
        {
            // Sends one request per kart in sequence and checks _active before each, so
            // deactivation takes effect after the request in flight.
            foreach (var k in Karts)
            {
                if(!_active)
                    break;
                var maintenanceInfo = await _timingServiceClient.GetKartMaintenanceInfo(k.KartId, null, DateTime.UtcNow);
                if (maintenanceInfo.Success)
                {
                    // A negative value shows as an empty string; otherwise 12 becomes "12L".
                    k.FuelLapsLeft = maintenanceInfo.FuelLapsLeft < 0 ? string.Empty : $"{maintenanceInfo.FuelLapsLeft}L";
                    k.LastChecksComplete = maintenanceInfo.LastSafetyCheckTime;
                }
            }
        }

        /// <summary>
        /// Refreshes only the fuel and check info; the kart list itself is not reloaded.
        /// </summary>
        public async Task Reload()
        {
            await UpdateMaintenanceInfo();
        }

        public async Task RecordMaintenanceChecks()
        {
            try
            {
                // Snapshots the ticked karts, then makes one call per kart with a single-id array
                // and the current UTC time. Ticks are not cleared afterwards.
                var selected = Karts.Where(k => k.Checked).ToList();

                foreach (var kart in selected)
                {
                    await _timingServiceClient.Maintenance.RecordSafetyChecks(new[] {kart.KartId}, DateTime.UtcNow, _currentMechanic.Name);
                }

                await Reload();
            }
            catch (Exception)
            {
            }
        }

        public async Task RecordRefuling()
        {
            try
            {
                // As with safety checks, this makes one call per ticked kart, then refreshes.
                // Ticks remain.
                var selected = Karts.Where(k => k.Checked).ToList();

                foreach (var kart in selected)
                {
                    await _timingServiceClient.RecordKartRefueled(kart.KartId, _currentMechanic.Name);
                }

                await Reload();
            }
            catch (Exception)
            {
            }
            
        }

        public async Task RecordCircuitChecks()
        {
            try
            {
                // Nothing here refreshes LastCircuitCheck; only the notification subscribed in
                // OnActivate does.
                await _timingServiceClient.RecordCircuitSafetyCheck(_currentMechanic.Name);
            }
            catch (Exception)
            {
            }
            
        }

        public async Task PrintCircuitChecks()
        {
            // The options object is handed to the flyout, and the callback reads FromDate and
            // ToDate when it runs, so the dates chosen in the flyout are used.
            var po = new PrintCircuitSafetyCheckOptionsViewModel();

            await _printOptionsFlyout.Show(
                                     "Circuit Checks",
                                     default(ReportTypeInfo),
                                     true,
                                     po,
                                     async (pdf, copies) => await _timingServiceClient.Reports.PrintCircuitSafetyChecks(po.FromDate, po.ToDate, pdf, copies)
                                 );
        }

        /// <summary>
        /// Clears the message after 10 seconds. If it is called again within that time, the first
        /// call's clear also removes the newer message early.
        /// </summary>
        public async Task ShowMessage(string message)
        {
            Message = message;
            await Task.Delay(10000);
            Message = string.Empty;
        }

        public void Toggle(KartSelectionViewModel vm)
        {
            vm.Checked = !vm.Checked;
        }
    }

    /// <summary>
    /// One row in the overview. KartId, Number and Name raise no change notifications and are set
    /// only when the row is built.
    /// </summary>
    public class KartSelectionViewModel : NotifyObject
    {
        private bool _checked;
        private string _fuelLapsLeft;
        private DateTime _lastChecksComplete;
        private bool _isAvailable;
        private string _numberBgColour;
        private string _numberFgColour;

        public int KartId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }

        public bool IsAvailable
        {
            get => _isAvailable;
            set => Set(ref _isAvailable, value);
        }

        public DateTime LastChecksComplete
        {
            get => _lastChecksComplete;
            set
            {
                Set(ref _lastChecksComplete, value);
                // FormattedLastChecksComplete is derived from this value, so its change is raised
                // here too.
                NotifyOfPropertyChange(nameof(FormattedLastChecksComplete));
            }
        }

        /// <summary>
        /// DateTime.MinValue, which is what an unset value holds, shows as " - ". A time today uses
        /// the short time pattern "t", and any other date uses "dd-MMM", so 5 March shows as
        /// "05-Mar" in an English culture.
        /// </summary>
        public string FormattedLastChecksComplete => LastChecksComplete == DateTime.MinValue ? " - " 
                                                                                             : LastChecksComplete.ToString(LastChecksComplete.Date == DateTime.Today ? "t" : "dd-MMM");

        public string FuelLapsLeft {
            get => _fuelLapsLeft;
            set => Set(ref _fuelLapsLeft, value);
        }

        public bool Checked {
            get => _checked;
            set => Set(ref _checked, value);
        }

        public string NumberBgColour
        {
            get => _numberBgColour;
            set => Set(ref _numberBgColour, value);
        }

        public string NumberFgColour
        {
            get => _numberFgColour;
            set => Set(ref _numberFgColour, value);
        }
    }
}
