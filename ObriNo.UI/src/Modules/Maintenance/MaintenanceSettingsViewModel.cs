/*
 * Backs the kart maintenance settings screen: it reads fuel laps per tank, service items, kart
 * components and mechanics from the timing service client into bindable collections, adds new
 * service items and components, and opens flyouts to edit entries. Activation subscribes to the
 * client's added and updated streams, moves them onto the dispatcher and reloads the affected
 * data, registers the three flyouts through the messenger, then loads everything. Deactivation
 * undoes the registrations and subscriptions. Edits to FuelLapsPerTank are saved through a
 * per-property debounce timer, and the _initialized flag keeps values written by a load from being
 * sent back as saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using ObriNo.Core;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Maintenance.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Maintenance;
using Caliburn.Micro;
using Timer = System.Timers.Timer;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceSettingsViewModel : ScreenEx
    {
        private int _fuelLapsPerTank;
        /// <summary>
        /// The three interval choices offered for a new service item, returned by both
        /// ServiceItemIntervalTypes and ServiceItemTypes.
        /// </summary>
        private static readonly ServiceIntervalTypeInfo[] _serviceItemTypes = new[]
        {
            ServiceIntervalTypeInfo.None,
            ServiceIntervalTypeInfo.Hours,
            ServiceIntervalTypeInfo.Laps,
        };
        private ServiceIntervalTypeInfo _selectedServiceItemIntervalType;
        private int _serviceItemInterval;
        private string _serviceItemDesc;
        private string _serviceItemCode;
        private string _componentDesc;
        private string _componentCode;
        private string _errorMessage;
        /// <summary>
        /// One-shot debounce timers keyed by property name, created and restarted by Delay; nothing
        /// in this class removes an entry.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        /// <summary>
        /// False while LoadSettings runs, and it stays false if the load throws; SetAndSave
        /// schedules a save only when this is true.
        /// </summary>
        private bool _initialized = false;
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        private readonly ObriNo.UI.Modules.Maintenance.Flyouts.IMechanicDetailsFlyoutViewModel _mechanicDetailsFlyout;
        private readonly ObriNo.UI.Modules.Maintenance.Flyouts.IEditServiceItemFlyoutViewModel _editServiceIntervalFlyout;
        private readonly ObriNo.UI.Modules.Maintenance.Flyouts.IEditComponentFlyoutViewModel _editComponentFlyout;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Filled in OnActivate, then disposed and emptied in OnDeactivate, so an
        /// activate/deactivate cycle leaves no subscriptions behind.
        /// </summary>
        private List<IDisposable> _subscriptions = new List<IDisposable>();

        public MaintenanceSettingsViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            IMessenger messenger,
            ObriNo.UI.Modules.Maintenance.Flyouts.IMechanicDetailsFlyoutViewModel mechanicDetailsFlyout,
            ObriNo.UI.Modules.Maintenance.Flyouts.IEditServiceItemFlyoutViewModel editServiceIntervalFlyout,
            ObriNo.UI.Modules.Maintenance.Flyouts.IEditComponentFlyoutViewModel editComponentFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _messenger = messenger;
            _mechanicDetailsFlyout = mechanicDetailsFlyout;
            _editServiceIntervalFlyout = editServiceIntervalFlyout;
            _editComponentFlyout = editComponentFlyout;
            // Holding the flyouts in one list lets OnActivate and OnDeactivate register and
            // unregister them together.
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
            {
                _mechanicDetailsFlyout,
                _editServiceIntervalFlyout,
                _editComponentFlyout
            };

            ServiceItems = new BindableCollection<ServiceItemViewModel>();
            Components = new BindableCollection<ComponentViewModel>();
            Mechanics = new BindableCollection<MechanicViewModel>();
        }
        
        public IObservableCollection<ServiceItemViewModel> ServiceItems { get; }
        public IObservableCollection<ComponentViewModel> Components { get; }
        public IObservableCollection<MechanicViewModel> Mechanics { get; }
        public IEnumerable<ServiceIntervalTypeInfo> ServiceItemIntervalTypes => _serviceItemTypes;

        public ServiceIntervalTypeInfo SelectedServiceItemIntervalType
        {
            get => _selectedServiceItemIntervalType;
            set
            {
                Set(ref _selectedServiceItemIntervalType, value);
                // Each service item form setter also raises CanAddServiceItem, which
                // Caliburn.Micro uses as the guard for AddServiceItem, so the add action is
                // re-evaluated as the user types.
                NotifyOfPropertyChange(() => CanAddServiceItem);
            }
        }

        public IEnumerable<ServiceIntervalTypeInfo> ServiceItemTypes => _serviceItemTypes;

        public int FuelLapsPerTank
        {
            get => _fuelLapsPerTank ;
            // Only changes made after a successful load are saved, and SetAndSave with Delay sends
            // them 1000 ms after the last change.
            set => SetAndSave(ref _fuelLapsPerTank, value, async () => await SaveMaintenanceSettings());
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public string ServiceItemCode
        {
            get => _serviceItemCode;
            set
            {
                Set(ref _serviceItemCode, value);
                NotifyOfPropertyChange(() => CanAddServiceItem);
            }
        }

        public string ServiceItemDesc
        {
            get => _serviceItemDesc;
            set
            {
                Set(ref _serviceItemDesc, value);
                NotifyOfPropertyChange(() => CanAddServiceItem);
            }
        }

        public int ServiceItemInterval
        {
            get => _serviceItemInterval;
            set
            {
                Set(ref _serviceItemInterval, value);
                NotifyOfPropertyChange(() => CanAddServiceItem);
            }
        }

        public string ComponentCode
        {
            get => _componentCode;
            set
            {
                Set(ref _componentCode, value);
                // Raises CanAddComponent so Caliburn.Micro re-evaluates the AddComponent guard.
                NotifyOfPropertyChange(() => CanAddComponent);
            }
        }

        public string ComponentDesc
        {
            get => _componentDesc;
            set
            {
                Set(ref _componentDesc, value);
                NotifyOfPropertyChange(() => CanAddComponent);
            }
        }

        /// <summary>
        /// Code and description must both contain non-whitespace text; for example, a code of "  "
        /// disables AddComponent whatever the description is.
        /// </summary>
        public bool CanAddComponent => !string.IsNullOrWhiteSpace(ComponentCode) && !string.IsNullOrWhiteSpace(ComponentDesc);

        public void UpdateItem(DataGridCellEditEndingEventArgs eventArgs)
        {
            var item = eventArgs.Row.Item;
        }
        /// <summary>
        /// Code and description need non-whitespace text, and a timed interval type also needs a
        /// positive interval. Hours with interval 0 gives false, while None with interval 0 gives
        /// true.
        /// </summary>
        public bool CanAddServiceItem => !string.IsNullOrWhiteSpace(ServiceItemCode) && !string.IsNullOrWhiteSpace(ServiceItemDesc) && (SelectedServiceItemIntervalType == ServiceIntervalTypeInfo.None || ServiceItemInterval > 0);

        public async Task AddServiceItem()
        {
            // Any failure, whether returned or thrown, leaves the form as it was and sets no
            // ErrorMessage.
            try
            {
                // ServiceItems is not changed here; it changes only when LoadSettings runs, for
                // example from the ServiceItemAdded subscription.
                AddServiceItemArgs.Response response = await _timingServiceClient.Maintenance.AddServiceItem(ServiceItemCode, ServiceItemDesc, SelectedServiceItemIntervalType, ServiceItemInterval);
                if (response.Success)
                {
                    // Clearing code, description and interval also turns CanAddServiceItem false;
                    // the selected interval type is kept.
                    ServiceItemCode = "";
                    ServiceItemDesc = "";
                    ServiceItemInterval = 0; 
                }
            }catch(Exception){ }
        }

        public void EditServiceItem(ServiceItemViewModel item)
        {
            // Hands the flyout the same instance that is bound in ServiceItems, not a copy.
            _editServiceIntervalFlyout.Show(item);
        }

        public async Task AddComponent()
        {
            try
            {
                // As with AddServiceItem, Components is left to LoadSettings, and a failed or
                // throwing call keeps the entered code and description.
                var response = await _timingServiceClient.Maintenance.AddKartComponent(ComponentCode, ComponentDesc);
                if (response.Success)
                {
                    ComponentCode = "";
                    ComponentDesc = "";
                }
            }catch(Exception){ }
        }
        
        public void EditComponent(ComponentViewModel component)
        {
            _editComponentFlyout.Show(component);
        }

        /// <summary>
        /// Declared async void because the overridden method returns void, so callers cannot await
        /// the load. The subscriptions and flyout registrations are already in place before the
        /// load starts.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();
            // ObserveOn the dispatcher runs each reload on the UI thread, where the bound
            // collections change. Mechanic events reload only Mechanics, while service item and
            // component events run the full LoadSettings, which reloads mechanics as well.
            _subscriptions.AddRange(new IDisposable[]
            {
                _timingServiceClient.Maintenance.MechanicAdded.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadMechanics()),
                _timingServiceClient.Maintenance.MechanicUpdated.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadMechanics()),
                _timingServiceClient.Maintenance.ServiceItemAdded.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadSettings()),
                _timingServiceClient.Maintenance.ServiceItemUpdated.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadSettings()),
                _timingServiceClient.Maintenance.KartComponentAdded.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadSettings()),
                _timingServiceClient.Maintenance.KartComponentUpdated.ObserveOn(_dispatcherScheduler).Subscribe(async x => await LoadSettings())
            });
            
            _flyoutViewModels.ForEach(vm =>
            {
                _messenger.Send(new RegisterFlyout { FlyoutViewModel = vm });
            });
            await LoadSettings();
            
            // Clearing the form after the load raises the guard, so AddServiceItem stays disabled
            // until new values are typed; the component fields are not reset here.
            ServiceItemCode = "";
            ServiceItemDesc = "";
            ServiceItemInterval = 0;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _flyoutViewModels.ForEach(vm =>
            {
                _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm });
            });
            
            // The null-conditional skips null entries. Clearing the list stops the next
            // deactivation from disposing the same subscriptions again.
            foreach (var subscription in _subscriptions)
            {
                subscription?.Dispose();
            }
            _subscriptions.Clear();
        }

        private async Task LoadSettings()
        {
            // Lowered first so that assigning FuelLapsPerTank from the server below does not
            // schedule a save of the value just read.
            _initialized = false;
            try
            {
                var result = await _timingServiceClient.GetKartMaintenanceSettings();
                if (result.Success)
                {
                    FuelLapsPerTank = result.FuelLapsPerTank;
                    // Both lists are rebuilt from scratch, so existing row instances are replaced.
                    // Description maps to Name, and KartComponentId maps to ComponentId.
                    ServiceItems.Clear();
                    foreach (var item in result.ServiceItems.Select(si => new ServiceItemViewModel
                    {
                        ServiceItemId = si.ServiceItemId,
                        Code = si.Code,
                        Name = si.Description,
                        IntervalType = si.IntervalType,
                        ServiceInterval = si.Interval
                    }))
                    {
                        ServiceItems.Add(item);
                    }
                    
                    Components.Clear();
                    foreach (var item in result.Components.Select(c => new ComponentViewModel
                    {
                        ComponentId = c.KartComponentId,
                        Code = c.Code,
                        Name = c.Description
                    }))
                    {
                        Components.Add(item);
                    }
                }

                // Runs whether or not the settings call succeeded; only an exception skips it and
                // leaves _initialized false.
                await LoadMechanics();
                
                _initialized = true;
            }
            catch (Exception){ }
        }
        
        private async Task LoadMechanics()
        {
            // When the response is not successful, Mechanics keeps its previous contents.
            GetMechanicsArgs.Response result = await _timingServiceClient.Maintenance.GetMechanics();
            if (result.Success)
            {
                Mechanics.Clear();
                // Sorting on the bool puts active mechanics (false) before archived ones, with
                // each group ordered by name. For example, active B, archived A and active C
                // become B, C, A.
                foreach (var item in result.Mechanics.OrderBy(m => m.Archived).ThenBy(m => m.Name))
                {
                    Mechanics.Add(new MechanicViewModel(item.MechanicId, item.Name, item.Archived));
                }
            }
        }
        
        private async Task SaveMaintenanceSettings()
        {
            try
            {
                var response = await _timingServiceClient.UpdateKartMaintenanceSettings(FuelLapsPerTank);
                // A successful save clears any earlier error; otherwise the service's Error text
                // is appended to the message.
                ErrorMessage = response.Success ? null : "Unable to save fuel laps per tank, " + response.Error;
            }
            catch (Exception e)
            {
                ErrorMessage = "Unable to save fuel laps per tank, " + e.Message;
            }
        }
        
        public void EditMechanic(MechanicViewModel mechanic)
        {
            _mechanicDetailsFlyout.Show(mechanic);
        }

        public void AddMechanic()
        {
            // Opens the same flyout as EditMechanic, with a new view model that has id 0, an empty
            // name and is not archived.
            _mechanicDetailsFlyout.Show(new MechanicViewModel(0, "", false));
        }
        
        /// <summary>
        /// Combines Set with a debounced save. The save is scheduled only when the value actually
        /// changed and loading has finished, and it is keyed by the calling property's name
        /// supplied through CallerMemberName.
        /// </summary>
        protected bool SetAndSave<T>(ref T field, T newValue, Action saveAction, [CallerMemberName] string propertyName = null)
        {
            var result = Set(ref field, newValue, propertyName);
            if (result && _initialized)
            {
                // Example: typing 1 then 12 into FuelLapsPerTank within a second restarts the same
                // timer, so a single save runs about 1000 ms after the last keystroke and sends
                // 12.
                Delay(propertyName, 1000, saveAction);
            }
            return result;
        }
        
        protected void Delay(string key, double delay, Action action)
        {
            // A timer is reused while its interval matches; otherwise any old timer is disposed
            // and replaced. A reused timer keeps the action from the call that created it, which
            // works here because the save reads FuelLapsPerTank when it runs.
            if (!_timers.TryGetValue(key, out var timer) || timer.Interval != delay)
            {
                timer?.Dispose();

                // AutoReset false makes the timer fire once per Start rather than repeatedly.
                timer = new Timer(delay)
                {
                    AutoReset = false
                };
                // No SynchronizingObject is set, so System.Timers.Timer raises Elapsed on a
                // thread-pool thread, and the save and its ErrorMessage assignment start there.
                timer.Elapsed += (sender, args) =>
                {
                    action();
                };
            }

            // Stop followed by Start restarts the countdown, which turns repeated calls into one
            // delayed action.
            timer.Stop();
            timer.Start();
            
            _timers[key] = timer;
        }
    }
}
