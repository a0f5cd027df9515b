/*
 * Drives the detail screen for one kart: it loads the kart, edits and saves its fields, and
 * records maintenance work done on it. On initialize it loads race classes, then transponders,
 * then the kart with its maintenance and history, then the list of all karts, in that order. The
 * edited fields are compared with a snapshot of the last loaded kart to enable saving, and with
 * the cached kart list to report duplicate numbers, names and transponders. While the screen is
 * active, timing service notifications refresh the snapshot, the cache and the maintenance lists.
 * A stream of the current mechanic turns the servicing, checking and refuelling actions on or off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Maintenance.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Maintenance;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Maintenance
{
	public class KartDetailViewModel : ScreenEx, IDataErrorInfo
	{
		private readonly IDispatcherScheduler _dispatcherScheduler;
		private readonly IMaintenanceUser _maintenanceUser;
		private readonly ITimingServiceClient _timingServiceClient;
		private readonly IMessenger _messenger;
		private readonly IPickTransponderFlyoutViewModel _pickTransponder;
		private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
		/// <summary>
		/// The two flyouts: they are registered with the messenger on activation and unregistered
		/// on deactivation.
		/// </summary>
		private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        /// <summary>
        /// Cache of all karts, filled by LoadKarts and kept current by OnKartAdded and
        /// OnKartUpdated; only the duplicate checks in the indexer read it.
        /// </summary>
        private readonly List<KartInfo> _karts = new List<KartInfo>();
        /// <summary>
        /// Maps a transponder's LongNumber to its TransponderId; filled by LoadTransponders and
        /// read by TransponderShortCode.
        /// </summary>
        private readonly IDictionary<int, int> _transponderShortCodeMap = new Dictionary<int, int>();
		private bool _canKartRefueled;
		private string _chassisNumber;
		private IDisposable _componentChangedSubscription;
		private string _engineNumber;
		private string _errorMessage;
		private IDisposable _kartAddedSubscription;
		private bool _kartSelected;
		private IDisposable _kartServicedSubscription;
		private IDisposable _kartUpdatedSubscription;
		private DateTime _lastSafetyCheckTime;
		private string _kartName;
		private string _notes;
		private string _noUserSelectedMessage;
		private string _number;
		/// <summary>
		/// Snapshot that CanSave compares the edited fields against; it is null until
		/// UpdateKartDetails first runs, which keeps CanSave false.
		/// </summary>
		private KartInfo _originalKartInfo;
		private int _raceClassId;
		private string _raceClassName;
		private int _remainingFuelLaps;
		private int _remainingFuelPercentage;
		private bool _safetyChecksComplete;
		private RaceClassInfo _selectedClass;
		private int _totalMinutes;
		private int _totalLaps;
		private int _transponderNumber;
		private bool _archived;
		private Mechanic _currentMechanic;
		private bool _isAvailable;
		private int? _txShortCode;

		/// <summary>
		/// A kartId of 0 stands for a new kart; LoadKart then fills the screen from an empty
		/// KartInfo instead of calling the service.
		/// </summary>
		public KartDetailViewModel(int kartId, ITimingServiceClient timingServiceClient, IMessenger messenger, IDispatcherScheduler dispatcherScheduler, IMaintenanceUser maintenanceUser, IPickTransponderFlyoutViewModel pickTransponder, IPrintOptionsFlyoutViewModel printOptionsFlyout)
		{
			_timingServiceClient = timingServiceClient;
			_messenger = messenger;
			_dispatcherScheduler = dispatcherScheduler;
			_maintenanceUser = maintenanceUser;
			_pickTransponder = pickTransponder;
			// The subscription is made before the collections below exist, so OnMechanicChanged
			// checks ServiceItems and Components for null in case a value arrives during
			// Subscribe.
			_maintenanceUser.CurrentMechanic.Subscribe(OnMechanicChanged);
			_printOptionsFlyout = printOptionsFlyout;
			_flyoutViewModels =
				new List<IFlyoutBaseViewModel> { _pickTransponder, _printOptionsFlyout };
			KartId = kartId;
			Classes = new BindableCollection<RaceClassInfo>();
			ServiceItems = new BindableCollection<KartServiceItemViewModel>();
			Components = new BindableCollection<KartComponentViewModel>();
			History = new BindableCollection<KartHistoryViewModel>();
		}

		private Mechanic CurrentMechanic
		{
			get { return _currentMechanic; }
			set
			{
				Set(ref _currentMechanic, value, "CurrentMechanic");
			}
		}

		public string NoUserSelectedMessage
		{
			get { return _noUserSelectedMessage; }
			set
			{
				Set(ref _noUserSelectedMessage, value, () => NoUserSelectedMessage);
				// ShowNoUserSelectedMessage is derived from this value, so the view is told to
				// read it again.
				NotifyOfPropertyChange(() => ShowNoUserSelectedMessage);
			}
		}

		public bool ShowNoUserSelectedMessage
		{
			get { return !string.IsNullOrWhiteSpace(NoUserSelectedMessage); }
		}

		public int KartId { get; private set; }

		public bool Archived
		{
			get { return _archived; }
			set
			{
				Set(ref _archived, value, () => Archived);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public bool IsAvailable
		{
			get { return _isAvailable; }
			set
			{
				Set(ref _isAvailable, value, () => IsAvailable);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public IObservableCollection<RaceClassInfo> Classes { get; private set; }

		/// <summary>
		/// Choosing a class copies its id into RaceClassId, whose setter looks the class up again;
		/// the round trip ends once Set reports no change. A null value leaves RaceClassId as it
		/// was.
		/// </summary>
		public RaceClassInfo SelectedClasse
		{
			get { return _selectedClass; }
			set
			{
				if (Set(
					ref _selectedClass, value,
					() => SelectedClasse) && value != null)
				{
					RaceClassId = value.RaceClassId;
				}
			}
		}

		public string Number
		{
			get { return _number; }
			set
			{
				Set(ref _number, value, () => Number);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public string KartName
		{
			get { return _kartName; }
			set
			{
				Set(ref _kartName, value, () => KartName);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public int RaceClassId
		{
			get { return _raceClassId; }

			set
			{
				if (Set(ref _raceClassId, value, () => RaceClassId))
				{
					// If the id is not in Classes, for example 0 for a new kart, SelectedClasse
					// becomes null, and Save rejects it.
					SelectedClasse = Classes.FirstOrDefault(c => c.RaceClassId == value);
				}
                // This is raised even when the id is unchanged, because CanSave compares against
                // the snapshot and not against the previous value.
                NotifyOfPropertyChange(() => CanSave);
			}
		}

		public string RaceClassName
		{
			get { return _raceClassName; }
			set
			{
				Set(ref _raceClassName, value, () => RaceClassName);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}



		public string ChassisNumber
		{
			get { return _chassisNumber; }
			set
			{
				Set(ref _chassisNumber, value, () => ChassisNumber);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public string EngineNumber
		{
			get { return _engineNumber; }
			set
			{
				Set(ref _engineNumber, value, () => EngineNumber);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public int TransponderNumber
		{
			get { return _transponderNumber; }
			set
			{
				Set(ref _transponderNumber, value, () => TransponderNumber);
                // The short code is looked up from the number, so it has to be read again too.
                NotifyOfPropertyChange(() => TransponderShortCode);
                NotifyOfPropertyChange(() => CanSave);
			}
		}

	    /// <summary>
	    /// Shows the mapped id in brackets. For example, if LongNumber 123456 maps to 7, the result
	    /// is "(7)". An unmapped number, or a map that has not been loaded yet, gives an empty
	    /// string.
	    /// </summary>
	    public string TransponderShortCode
	    {
	        get
	        {
                int shortCode;
	            if (!_transponderShortCodeMap.TryGetValue(_transponderNumber, out shortCode))
	            {
	                return "";
	            }
	            return $"({shortCode})";
	        }
	    }

	    public int? TxShortCode
		{
			get { return _txShortCode; }
			set { Set(ref _txShortCode, value, () => TxShortCode); }
		}

		public bool KartSelected
		{
			get { return _kartSelected; }
			set { Set(ref _kartSelected, value, () => KartSelected); }
		}

		public int TotalLaps
		{
			get { return _totalLaps; }
			set { Set(ref _totalLaps, value, () => TotalLaps); }
		}

		public int TotalMinutes
		{
			get { return _totalMinutes; }
			set
			{
				Set(ref _totalMinutes, value, () => TotalMinutes);
				NotifyOfPropertyChange(() => TotalRunTime);
			}
		}

		/// <summary>
		/// Zero minutes shows nothing. From 60 minutes upward only whole hours are shown, rounded
		/// down, so 150 gives "2 Hours" and 45 gives "45 Minutes".
		/// </summary>
		public string TotalRunTime
		{
			get
			{
				if (TotalMinutes == 0)
				{
					return "";
				}

				return TotalMinutes >= 60
						? $"{Math.Floor(TotalMinutes / 60d)} Hours"
						: $"{TotalMinutes} Minutes";
			}
		}

		public DateTime LastSafetyCheckTime
		{
			get { return _lastSafetyCheckTime; }
			set
			{
				Set(ref _lastSafetyCheckTime, value, () => LastSafetyCheckTime);
				NotifyOfPropertyChange(() => FormattedLastSafetyCheckTime);
			}
		}

		/// <summary>
		/// DateTime.MinValue is the value LoadKart sets when no check has been recorded. Other
		/// values are compared by date with DateTime.Today. The "t" format is the current culture's
		/// short time pattern.
		/// </summary>
		public string FormattedLastSafetyCheckTime
		{
			get
			{
				if (LastSafetyCheckTime == DateTime.MinValue)
				{
					return "No checks completed";
				}

				if (LastSafetyCheckTime.Date == DateTime.Today)
				{
					return LastSafetyCheckTime.ToString("'Today' t");
				}

				if (LastSafetyCheckTime.Date == DateTime.Today.AddDays(-1))
				{
					return LastSafetyCheckTime.ToString("'Yesterday' t");
				}

				return LastSafetyCheckTime.ToString("dd/MM/yyyy t");
			}
		}

		public IObservableCollection<KartServiceItemViewModel> ServiceItems { get; private set; }
		public IObservableCollection<KartComponentViewModel> Components { get; private set; }
		public IObservableCollection<KartHistoryViewModel> History { get; private set; }

		/// <summary>
		/// -1 is the value LoadKart sets when no fuel is on record; RemainingFuel and
		/// RemainingFuelState both test for it.
		/// </summary>
		public int RemainingFuelLaps
		{
			get { return _remainingFuelLaps; }
			set
			{
				Set(ref _remainingFuelLaps, value, () => RemainingFuelLaps);
				NotifyOfPropertyChange(() => RemainingFuel);
			    NotifyOfPropertyChange(() => RemainingFuelState);
			}
		}

		public int RemainingFuelPercentage
		{
			get { return _remainingFuelPercentage; }
			set
			{
				Set(ref _remainingFuelPercentage, value, () => RemainingFuelPercentage);
				NotifyOfPropertyChange(() => RemainingFuelState);
			}
		}

		public string RemainingFuel
		{
			get
			{
			    return RemainingFuelLaps == -1 ? "No fuel record" : $"{RemainingFuelLaps} Laps remaining";
			}
		}

		/// <summary>
		/// The unknown lap count wins over any percentage. Otherwise 10 gives Low, 20 gives Warn,
		/// and 30 or more gives Good.
		/// </summary>
		public FuelState RemainingFuelState
		{
			get
			{
				if (RemainingFuelLaps == -1)
				{
					return FuelState.Unknown;
				}

				if (RemainingFuelPercentage < 15)
				{
					return FuelState.Low;
				}

				if (RemainingFuelPercentage < 30)
				{
					return FuelState.Warn;
				}

				return FuelState.Good;
			}
		}

		public string Notes
		{
			get { return _notes; }
			set
			{
				Set(ref _notes, value, () => Notes);
			    NotifyOfPropertyChange(() => CanSave);
			}
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
			set { Set(ref _errorMessage, value, () => ErrorMessage); }
		}

		/// <summary>
		/// By Caliburn.Micro convention, this enables the SafetyChecksComplete action.
		/// OnMechanicChanged sets it.
		/// </summary>
		public bool CanSafetyChecksComplete
		{
			get { return _safetyChecksComplete; }
			set { Set(ref _safetyChecksComplete, value, () => CanSafetyChecksComplete); }
		}

		/// <summary>
		/// Enables the KartRefueled action by the same convention. It is set together with
		/// CanSafetyChecksComplete.
		/// </summary>
		public bool CanKartRefueled
		{
			get { return _canKartRefueled; }
			set { Set(ref _canKartRefueled, value, () => CanKartRefueled); }
		}

		// ReSharper disable once InconsistentNaming
		public void PickTrensponder()
		{
			_pickTransponder.Show(
							    tx =>
							    {
							        TransponderNumber = tx;
							    });
		}

	    /// <summary>
	    /// Also serves as the Caliburn.Micro guard for Save. Strings are compared by value, so for
	    /// a new kart, whose snapshot is an empty KartInfo, typing any number or name turns it on.
	    /// </summary>
	    public bool CanSave => _originalKartInfo != null && (
	                               _originalKartInfo.Number != Number || 
                                   _originalKartInfo.Archived != Archived ||
                                   _originalKartInfo.IsAvailable != IsAvailable ||
	                               _originalKartInfo.Name != KartName || 
	                               _originalKartInfo.RaceClassId != RaceClassId ||
                                   _originalKartInfo.TransponderNumber != TransponderNumber ||
                                   _originalKartInfo.ChassisNumber != ChassisNumber ||
	                               _originalKartInfo.EngineNumber != EngineNumber ||
	                               _originalKartInfo.Notes != Notes);

        #region IDataErrorInfo
        /// <summary>
        /// The binding engine asks for each property by name, and null means the value is valid.
        /// Karts that are archived and this kart itself are skipped. The lists are empty until
        /// LoadKarts finishes, so nothing is reported before that.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Number":
                        // A number only clashes within the same race class; Equals here is the
                        // case-sensitive string comparison.
                        if (_karts.Any(x => !x.Archived && x.Number.Equals(Number) && x.RaceClassId == RaceClassId && x.KartId != KartId))
                        {
                            return "Number is already in use";
                        }
                        break;
                    case "KartName":
                        // A name clashes across all classes, and the message names the first
                        // matching kart's class and number.
                        var existingKartsNames = _karts.Where(x => !x.Archived && x.Name.Equals(KartName) && x.KartId != KartId).ToList();
                        if (existingKartsNames.Any())
                            return $"Name is already in use by {existingKartsNames[0].RaceClassName} {existingKartsNames[0].Number}";
                        break;
                    case "TransponderNumber":
                        // A transponder clashes with any other active kart, whatever its class.
                        var existingTransponderKart = _karts.FirstOrDefault(x => !x.Archived && x.TransponderNumber == TransponderNumber && x.KartId != KartId);
                        if (existingTransponderKart != null)
                            return $"Transponder already assigned to kart {existingTransponderKart.Number}";
                        break;
                }

                return null;
            }
        }

	    public string Error { get; private set; }
	    #endregion

	    /// <summary>
	    /// A mechanic counts as selected only when its Id is above zero. Rows already in the lists
	    /// are switched here, and rows built later read CurrentMechanic in LoadMaintenanceInfo.
	    /// </summary>
	    private void OnMechanicChanged(Mechanic mechanic)
		{
			CurrentMechanic = mechanic;
			var isMechanicSelected = mechanic.Id > 0;
			NoUserSelectedMessage = isMechanicSelected
					? null
					: "Please select a mechanic before recording servicing, checks and fueling.";

			CanKartRefueled = isMechanicSelected;
			CanSafetyChecksComplete = isMechanicSelected;

			if (ServiceItems != null)
			{
				foreach (var serviceItem in ServiceItems)
				{
					serviceItem.CanServiced = isMechanicSelected;
				}
			}

			if (Components != null)
			{
				foreach (var component in Components)
				{
					component.CanChanged = isMechanicSelected;
				}
			}
		}

        /// <summary>
        /// Classes load before the kart so that setting RaceClassId can find SelectedClasse.
        /// Transponders load before the kart so that the short code notice raised by
        /// TransponderNumber reads a filled map.
        /// </summary>
        protected override async void OnInitialize()
        {
            base.OnInitialize();

            await LoadClasses();
			await LoadTransponders();
            await LoadKart();

            // The kart cache loads last, so the duplicate checks have nothing to compare against
            // until this finishes.
            await LoadKarts();
        }

		/// <summary>
		/// The subscription fields are cleared after disposal, and OnActivate creates new ones on
		/// the next activation.
		/// </summary>
		protected override void OnDeactivate(bool close)
		{
			_kartUpdatedSubscription.SafeDispose();
			_kartAddedSubscription.SafeDispose();
			_kartServicedSubscription.SafeDispose();
			_componentChangedSubscription.SafeDispose();
			_flyoutViewModels.ForEach(vm =>
				_messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));

			_kartUpdatedSubscription = null;
			_kartAddedSubscription = null;
			_kartServicedSubscription = null;
			_componentChangedSubscription = null;

			base.OnDeactivate(close);
		}

		protected override void OnActivate()
		{
			// These two handlers receive every kart's notifications and filter by KartId
			// themselves, because the cache has to follow other karts as well.
			_kartUpdatedSubscription = _timingServiceClient.KartUpdated.Subscribe(OnKartUpdated);
			_kartAddedSubscription = _timingServiceClient.KartAdded.Subscribe(OnKartAdded);
			// Servicing and component notifications are narrowed to this kart and moved to the
			// dispatcher scheduler before the lists are rebuilt.
			_kartServicedSubscription =
				_timingServiceClient.KartItemServiced
				                    .Where(k => k.KartId == KartId)
				                    .ObserveOn(_dispatcherScheduler)
				                    .Subscribe(async m => await OnKartItemServiced());
			_componentChangedSubscription =
				_timingServiceClient.KartComponentChanged
				                    .Where(k => k.KartId == KartId)
				                    .ObserveOn(_dispatcherScheduler)
				                    .Subscribe(async m => await OnKartComponentChanged());

			_flyoutViewModels.ForEach(vm =>
				_messenger.Send(new RegisterFlyout { FlyoutViewModel = vm }));
			base.OnActivate();
		}

		private async Task OnKartComponentChanged()
		{
			await LoadMaintenanceAndHistory();
		}

		private async Task OnKartItemServiced()
		{
			await LoadMaintenanceAndHistory();
		}

		/// <summary>
		/// Besides reloading the screen, the listed fields are copied into the cached entry so the
		/// duplicate checks see the new values. A kart not yet cached is added as the same instance
		/// that becomes the snapshot.
		/// </summary>
		private void OnKartUpdated(KartUpdated kartUpdated)
		{
			if (kartUpdated.KartId == KartId)
			{
				UpdateKartDetails(kartUpdated.NewKartInfo);
				ErrorMessage = null;
				var existingKart = _karts.FirstOrDefault(x => x.KartId == kartUpdated.KartId);
				if (existingKart == null)
				{
					_karts.Add(kartUpdated.NewKartInfo);
				}
				else
				{
					existingKart.Number = kartUpdated.NewKartInfo.Number;
					existingKart.Name = kartUpdated.NewKartInfo.Name;
					existingKart.RaceClassId = kartUpdated.NewKartInfo.RaceClassId;
					existingKart.TransponderNumber = kartUpdated.NewKartInfo.TransponderNumber;
					existingKart.ChassisNumber = kartUpdated.NewKartInfo.ChassisNumber;
					existingKart.EngineNumber = kartUpdated.NewKartInfo.EngineNumber;
					existingKart.Notes = kartUpdated.NewKartInfo.Notes;
				}
			}
		}

		/// <summary>
		/// Every added kart goes into the cache; only one with this screen's id also replaces the
		/// displayed details.
		/// </summary>
		private void OnKartAdded(KartAdded kartAdded)
		{
			_karts.Add(kartAdded.NewKartInfo);
			if (kartAdded.NewKartInfo.KartId == KartId)
			{
				UpdateKartDetails(kartAdded.NewKartInfo);
			}
		}

		/// <summary>
		/// The snapshot is stored before the setters run, so each CanSave notice they raise
		/// compares against the new values. After the last one, every field matches and CanSave is
		/// false.
		/// </summary>
		private void UpdateKartDetails(KartInfo newKartInfo)
		{
			_originalKartInfo = newKartInfo;
			Archived = newKartInfo.Archived;
			IsAvailable = newKartInfo.IsAvailable;
			Number = newKartInfo.Number;
			KartName = newKartInfo.Name;
			RaceClassId = newKartInfo.RaceClassId;
			TransponderNumber = newKartInfo.TransponderNumber;
			ChassisNumber = newKartInfo.ChassisNumber;
			EngineNumber = newKartInfo.EngineNumber;
			Notes = newKartInfo.Notes;
		}

		/// <summary>
		/// Owner-driver classes are left out of the list; if the call fails, the existing list
		/// stays as it is.
		/// </summary>
		private async Task LoadClasses()
		{
			var classesResponse = await _timingServiceClient.GetRaceClasses(false);

			if (classesResponse.Success)
			{
				Classes.Clear();
				Classes.AddRange(classesResponse.Classes.Where(c => !c.IsOwnerDriver));
			}
		}

		/// <summary>
		/// The statistics are reset to their sentinel values first, so that a failed or skipped
		/// load shows "no record" instead of the previous kart's figures.
		/// </summary>
		private async Task LoadKart()
		{
			TotalLaps = 0;
			TotalMinutes = 0;
			RemainingFuelLaps = -1;
			LastSafetyCheckTime = DateTime.MinValue;

			// new kart will have zero id
			if (KartId == 0)
			{
				UpdateKartDetails(new KartInfo());
			}
			else
			{
				var kartResponse = await _timingServiceClient.GetKart(KartId);

				if (kartResponse.Success)
				{
					UpdateKartDetails(kartResponse.Kart);
				}

				await LoadMaintenanceAndHistory();
			}
		}

		/// <summary>
		/// The error is cleared first, so only failures from this load are shown; if both calls
		/// fail, the history message replaces the maintenance message.
		/// </summary>
		private async Task LoadMaintenanceAndHistory()
		{
			ErrorMessage = null;
			await LoadMaintenanceInfo();
			await LoadHistory();
		}

		private async Task LoadHistory()
		{
			var historyResp = await
				_timingServiceClient.GetKartMaintenanceHistory(KartId);

			if (historyResp.Success)
			{
				History.Clear();
				foreach (var historyItem in historyResp.History)
				{
					History.Add(
						new KartHistoryViewModel
						{
							ServiceTime = historyItem.ServiceTime,
							Description = historyItem.Description,
							ChangedBy = historyItem.ChangeBy,
							ServiceIntervalType = historyItem.ServiceIntervalType,
							HoursAtLastChange = historyItem.HoursRunAtLastChange,
							LapsAtLastChange = historyItem.LapsAtLastChange
						});
				}
			}
			else
			{
				ErrorMessage = "Unable to load history, " + historyResp.Error;
			}
		}

		/// <summary>
		/// Service items are ordered by ServiceItemComparer and components by description. Each row
		/// receives a callback that captures its own log entry, and its enabled state comes from
		/// the current mechanic's Id.
		/// </summary>
		private async Task LoadMaintenanceInfo()
		{
			var infoResp = await
				_timingServiceClient.GetKartMaintenanceInfo(KartId, null, DateTime.UtcNow);

			if (infoResp.Success)
			{
				TotalLaps = infoResp.TotalLaps;
				TotalMinutes = infoResp.TotalMinutes;
				RemainingFuelLaps = infoResp.FuelLapsLeft;
				RemainingFuelPercentage = infoResp.FuelPercentage;
				LastSafetyCheckTime = infoResp.LastSafetyCheckTime;
				ServiceItems.Clear();
				foreach (var serviceItem in
					infoResp.ServiceItems.OrderBy(i => i, new ServiceItemComparer()))
				{
					ServiceItems.Add(
						new KartServiceItemViewModel
						{
							ServiceItemId = serviceItem.ServiceItemId,
							Description = serviceItem.Description,
							LastWork = serviceItem.LastWork,
							ServiceIntervalType = serviceItem.ServiceIntervalType,
							HoursRemaining = serviceItem.HoursRemaining,
							LapsRemaining = serviceItem.LapsRemaining,
							CanServiced = CurrentMechanic.Id > 0,
							ServicedCallback = async () => await ItemServiced(serviceItem)
						});
				}

				Components.Clear();
				foreach (var component in
					infoResp.Components.OrderBy(c => c.Description))
				{
					Components.Add(
						new KartComponentViewModel
						{
							KartComponentId = component.KartComponentId,
							Description = component.Description,
							LastWork = component.LastWork,
							CanChanged = CurrentMechanic.Id > 0,
							ChangedCallback = async () => await ComponentChanged(component)
						});
				}
			}
			else
			{
				ErrorMessage = "Unable to maintenance information, " + infoResp.Error;
			}
		}

		/// <summary>
		/// On success only the matching row's LastWork is set to the current UTC time, without a
		/// reload. A failed or throwing call leaves the row as it was and shows no message.
		/// </summary>
		private async Task ComponentChanged(KartComponentLogInfo cli)
		{
			try
			{
				CommandResponseBase result =
					await _timingServiceClient
						.RecordKartComponentReplacement(
							KartId, cli.KartComponentId, CurrentMechanic.Name);

				if (result.Success)
				{
					var component =
						Components.FirstOrDefault(x => x.KartComponentId == cli.KartComponentId);
					if (component != null)
					{
						component.LastWork = DateTime.UtcNow;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Works the same way as ComponentChanged, but records servicing against a service item
		/// row.
		/// </summary>
		private async Task ItemServiced(KartServiceItemLogInfo si)
		{
			try
			{
				CommandResponseBase result =
					await _timingServiceClient
						.RecordKartServicing(
							KartId, si.ServiceItemId, CurrentMechanic.Name);

				if (result.Success)
				{
					var item =
						ServiceItems.FirstOrDefault(x => x.ServiceItemId == si.ServiceItemId);
					if (item != null)
					{
						item.LastWork = DateTime.UtcNow;
					}
				}
			}
			catch (Exception)
			{
			}
		}

        /// <summary>
        /// On success the whole cache is replaced; on failure the previous contents stay.
        /// </summary>
        private async Task LoadKarts()
        {
            var kartsResponse = await _timingServiceClient.GetKarts(false, true);

            if (kartsResponse.Success)
            {
                _karts.Clear();
                _karts.AddRange(kartsResponse.Karts);
            }
        }

		/// <summary>
		/// If two transponders share a LongNumber, the one that comes later in the response
		/// overwrites the earlier one in the map.
		/// </summary>
		private async Task LoadTransponders()
		{
			var transpondersResponse = await _timingServiceClient.GetTransponders(false);

			if (transpondersResponse.Success)
			{
				_transponderShortCodeMap.Clear();
				foreach (var transponder in transpondersResponse.Transponders)
				{
					_transponderShortCodeMap[transponder.LongNumber] = transponder.TransponderId;
				}
			}
		}

		// ReSharper disable once InconsistentNaming
		public async void SafetyChecksComplete()
		{
			try
			{
				// The same timestamp goes to the service and into LastSafetyCheckTime, so the
				// display matches the recorded time.
				var time = DateTime.UtcNow;

				CommandResponseBase result = await _timingServiceClient.Maintenance
				                                              .RecordSafetyChecks(
					                                              new[] { KartId },
					                                              time,
					                                              CurrentMechanic.Name);
				if (result.Success)
				{
					LastSafetyCheckTime = time;
				}
			}
			catch (Exception)
			{
			}
		}

		// ReSharper disable once InconsistentNaming
		public async void KartRefueled()
		{
			try
			{
				// After a successful refuel, maintenance info is fetched again, but only the two
				// fuel values are applied; the other statistics and lists stay untouched.
				CommandResponseBase result =
					await _timingServiceClient
						.RecordKartRefueled(KartId, CurrentMechanic.Name);

				if (result.Success)
				{
					GetKartMaintenanceInfoArgs.Response
					infoResp = await
						_timingServiceClient.GetKartMaintenanceInfo(KartId, null, DateTime.UtcNow);

					if (infoResp.Success)
					{
						RemainingFuelLaps = infoResp.FuelLapsLeft;
						RemainingFuelPercentage = infoResp.FuelPercentage;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public async Task Print()
		{
			// The flyout decides on PDF output and the number of copies, and passes both to the
			// callback that requests this kart's report.
			await _printOptionsFlyout.Show(
				"Kart Detail", ReportTypeInfo.Unspecified, true, null,
				async (
					pdf,
					copies) =>
				await _timingServiceClient.Reports.PrintKartDetailReport(
					KartId, pdf, copies));
		}

		// ReSharper disable once InconsistentNaming
		public async void Save()
		{
			// Checks run in a fixed order, and only the first failure is shown. The empty string
			// clears an earlier message before a new attempt.
			ErrorMessage = "";

			if (string.IsNullOrWhiteSpace(Number))
			{
				ErrorMessage = "Please enter number";
				return;
			}

			if (string.IsNullOrWhiteSpace(KartName))
			{
				ErrorMessage = "Please enter name";
				return;
			}

			if (TransponderNumber < 1)
			{
				ErrorMessage = "Please enter transponder number";
				return;
			}

			// SelectedClasse is null when RaceClassId does not match any loaded class, so both
			// conditions are tested.
			if (RaceClassId < 1 || SelectedClasse == null)
			{
				ErrorMessage = "Please select kart type";
				return;
			}

			// update
			if (KartId > 0)
			{
				// update archived and/or notes too
				UpdateKartArgs.Response result =
					await _timingServiceClient.UpdateKart(
						KartId, KartName, Number, RaceClassId,
						ChassisNumber, EngineNumber, TransponderNumber, Notes,
						Archived, IsAvailable);

				// The snapshot is not refreshed here. CanSave stays true until a KartUpdated
				// notification for this id reaches UpdateKartDetails.
				if (!result.Success)
				{
					ErrorMessage = result.Error;
				}
			}
			else
			{
				// Archived and Notes are not passed when adding; only the update call sends them.
				AddKartArgs.Response result =
					await
						_timingServiceClient.AddKart(
							KartName, Number, RaceClassId,
							ChassisNumber, EngineNumber, TransponderNumber, IsAvailable);

				if (!result.Success)
				{
					ErrorMessage = result.Error;
				}
			}
		}
	}
}
