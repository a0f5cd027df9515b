using Caliburn.Micro;
using ObriNo.Core.Infrastructure;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix
{
    /// <summary>
    /// The screen of an open grand prix event: it shows the event's overview, made for the event
    /// when the screen is first shown.
    /// </summary>
    public class GrandPrixEventViewModel : EventViewModelBase
    {
        private readonly IServiceLocator _serviceLocator;
        private GrandPrixOverviewViewModel _activeItem;

        public GrandPrixEventViewModel(IServiceLocator serviceLocator, int eventId, string eventName)
            : base(eventId, eventName)
        {
            _serviceLocator = serviceLocator;
        }

        public GrandPrixOverviewViewModel ActiveItem
        {
            get => _activeItem;
            private set => Set(ref _activeItem, value);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            if (ActiveItem == null)
            {
                ActiveItem = _serviceLocator.RootResolutionContext.Resolve<GrandPrixOverviewViewModel>(new { eventId = EventId });
            }

            ScreenExtensions.TryActivateAsync(ActiveItem);
        }

        protected override void OnDeactivate(bool close)
        {
            ScreenExtensions.TryDeactivateAsync(ActiveItem, close);
            base.OnDeactivate(close);
        }
    }
}
