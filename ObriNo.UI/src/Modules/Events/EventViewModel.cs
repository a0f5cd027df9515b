/*
 * Hosts the Events module. EventsModuleViewModel keeps a home screen plus one tab per opened
 * event, and each EventViewModel conducts the competitors, sessions and details tabs for one event
 * id. OpenEvent reuses an open tab or asks the timing service for the event's settings and
 * resolves the view model matching its type. Session changes and event deletions from the timing
 * service are observed on the dispatcher scheduler. They mark the current event's tab or close a
 * deleted event's tab.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNoService.Client;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events.EventTypes;
using ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive;
using ObriNo.UI.Modules.Events.EventTypes.Endurance;
using ObriNo.UI.Modules.Events.EventTypes.GrandPrix;

namespace ObriNo.UI.Modules.Events
{
    public class EventViewModel : Conductor<IScreen>.Collection.OneActive
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IServiceLocator _serviceLocator;

        public EventViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatchedScheduler, IServiceLocator serviceLocator)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatchedScheduler;
            _serviceLocator = serviceLocator;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public EventDetailViewModel EventDetails { get; private set; }

        /// <summary>
        /// Id must be set before initialization, because the sessions and details tabs are built
        /// with it. Items is cleared first, so a repeated initialization does not stack duplicate
        /// tabs.
        /// </summary>
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            EventDetails = new EventDetailViewModel(Id, _timingServiceClient);

            Items.Clear();
            // The competitors tab comes from the service locator's root context and receives no
            // event id here.
            Items.Add(_serviceLocator.RootResolutionContext.Resolve<EventCompetitorsViewModel>());
            Items.Add(new EventSessionsViewModel(Id, _timingServiceClient));
            Items.Add(EventDetails);
        }
    }

    public class EventsIconViewModel
    {
    }

    public class EventsModuleViewModel : Conductor<IEventViewModel>.Collection.OneActive, IModule, IHasFlyouts
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly Core.IMessenger _messenger;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;

        public EventsModuleViewModel(
            ITimingServiceClient timingServiceClient,
            Core.IMessenger messenger,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            DisplayName = "Events";

            Flyouts = new BindableCollection<IFlyoutBaseViewModel>();
        }

        public string Name => "Events";

        /// <summary>
        /// Returns a new, empty EventsIconViewModel on every read.
        /// </summary>
        public object Icon => new EventsIconViewModel();

        public int Order => 10;

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // Adds the home screen only when the conductor is empty, so a second initialization
            // adds no second home screen.
            if (Items.Count == 0)
            {
                Items.Add(_resolutionContext.Resolve<HomeEventViewModel>());
            }

            // Null notifications are dropped. A notification with no session maps to event id 0,
            // which clears IsCurrentEvent on each tab whose EventId is not 0.
            _timingServiceClient.SessionChanged.Where(x => x != null).ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                OnCurrentSessionChanged(x.Session == null ? 0 : x.Session.EventId);
            });

            _timingServiceClient.EventDeleted.ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                OnEventDeleted(x.EventId);
            });
        }

        /// <summary>
        /// Closes the deleted event's tab if one is open; otherwise nothing happens.
        /// </summary>
        private void OnEventDeleted(int eventId)
        {
            var eventVm = Items.FirstOrDefault(x => x.EventId == eventId);
            if (eventVm != null)
            {
                CloseItem(eventVm);
            }
        }

        /// <summary>
        /// Recomputes IsCurrentEvent from the event id, so a tab loses the flag when a session of
        /// another event starts.
        /// </summary>
        private void OnCurrentSessionChanged(int eventId)
        {
            try
            {
                foreach (var instance in Items)
                {
                    instance.IsCurrentEvent = instance.EventId == eventId;
                }
            }
            catch (System.Exception )
            {
            }
        }

        /// <summary>
        /// An event that is already open is only activated, with no service call. Otherwise the
        /// settings pick the view model: ArriveAndDrive and GrandPrix get the id and name, while
        /// Endurance and any other type get the Endurance view model plus the grid flag. Only the
        /// Endurance case replaces a null name with an empty string.
        /// </summary>
        public async Task OpenEvent(int eventId)
        {
            var existingEventVm = Items.FirstOrDefault(e => e.EventId == eventId);
            if (existingEventVm != null)
            {
                ActivateItemAsync(existingEventVm);
                return;
            }

            var eventSettingsResult = await _timingServiceClient.GetEventSettings(eventId);

            if (eventSettingsResult.Success)
            {
                var eventSettings = eventSettingsResult.EventSettings;
                if (eventSettings != null)
                {
                    IEventViewModel eventVm;
                    switch (eventSettings.EventType)
                    {
                        case EventType.ArriveAndDrive:
                            eventVm = _resolutionContext.Resolve<ArriveAndDriveEventViewModel>(new
                            {
                                eventId = eventSettings.EventId,
                                eventName = eventSettings.Name
                            });
                            break;
                        case EventType.GrandPrix:
                            eventVm = _resolutionContext.Resolve<GrandPrixEventViewModel>(new
                            {
                                eventId = eventSettings.EventId,
                                eventName = eventSettings.Name
                            });
                            break;
                        case EventType.Endurance:
                            eventVm = _resolutionContext.Resolve<EnduranceEventViewModel>(new
                            {
                                eventId = eventSettings.EventId, eventName = eventSettings.Name ?? string.Empty,
                                showHeatGrids = eventSettings.ShowGridGeneration
                            });
                            break;
                        default:
                            eventVm = _resolutionContext.Resolve<EnduranceEventViewModel>(new
                            {
                                eventId = eventSettings.EventId, eventName = eventSettings.Name,
                                showHeatGrids = eventSettings.ShowGridGeneration
                            });
                            break;
                    }

                    Items.Add(eventVm);
                    ActivateItemAsync(eventVm);
                }

                // Sent after any successful settings call, even one that returned no settings and
                // added no tab; a failed call sends nothing.
                _messenger.Send(new Messages.EventOpened {EventId = eventId});
            }
        }

        public IObservableCollection<IFlyoutBaseViewModel> Flyouts { get; private set; }

        /// <summary>
        /// Requests the close without awaiting it, then hands the instance back to the resolution
        /// context for release. OnEventDeleted uses this method as well.
        /// </summary>
        public void CloseItem(IEventViewModel ctx)
        {
            ((IClose)ctx).TryCloseAsync();

            _resolutionContext.Release(ctx);
        }

        public void Dispose()
        {
        }
    }
}
