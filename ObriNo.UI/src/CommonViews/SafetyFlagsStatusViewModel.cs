/*
 * Keeps a status-bar list of safety flags in step with timing service notifications while the
 * screen is active. A full lights message rebuilds the list from status-bar flag points in
 * sequence order and marks where the timing sector rises. A single-light message updates the state
 * of the matching entry in place. Both streams are observed on the dispatcher scheduler before
 * they touch the bound collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews
{
    public class SafetyFlagsStatusViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        /// <summary>
        /// Holds the subscriptions created in OnActivate; each activation adds two more.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public SafetyFlagsStatusViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            SafetyFlags = new BindableCollection<SafetyFlagsViewModel>();
        }

        public IObservableCollection<SafetyFlagsViewModel> SafetyFlags
        {
            get;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Both handlers are moved onto the dispatcher scheduler because they change the bound
            // collection and the flag properties that raise change notifications.
            _subscriptions.AddRange(new[]
            {
                _timingServiceClient.SafetyLightsChanged
                                    .ObserveOn(_dispatcherScheduler)
                                    .Subscribe(x =>
                {
                    OnSafetyLightsChanged(x.Lights);
                }),
                _timingServiceClient.SafetyLightChanged
                                    .ObserveOn(_dispatcherScheduler)
                                    .Subscribe(x =>
                {
                    OnSafetyLightChanged(x.SafetyLightId, x.State, x.StateUnconfirmed);
                })
            });
        }

        private void OnSafetyLightChanged(int safetyLightId, SafetyLightState state, bool stateUnconfirmed)
        {
            // Unknown ids are ignored, and if several entries share an id only the first is
            // updated. A single-light message that arrives before any full list finds nothing to
            // update.
            var vm = SafetyFlags.FirstOrDefault(x => x.FlagPointId == safetyLightId);
            if (vm != null)
            {
                vm.State = state;
                vm.StateUnconfirmed = stateUnconfirmed;
            }
        }

        private void OnSafetyLightsChanged(SafetyLightInfo[] lights)
        {
            // The list is rebuilt from scratch on every message, so no entry carries state over
            // from an earlier one.
            SafetyFlags.Clear();
            // Scan passes the previously built view model along with each light, starting from
            // null. SectorChange is therefore true only when the preceding status-bar flag sits in
            // a lower sector: sectors 1, 1, 2, 3 give false, false, true, true. The final filter
            // drops null entries.
            SafetyFlags.AddRange(
                            lights
                                .Where(x => x.FlagPointType == FlagPointType.StatusBar)
                                .OrderBy(x => x.Sequence )
                                .Scan<SafetyLightInfo, SafetyFlagsViewModel>( (prev, x) => new SafetyFlagsViewModel
                                {
                                                                   FlagPointId = x.FlagPointId,
                                                                   FlagPointCode = x.Code,
                                                                   FlagPointName = x.Name,
                                                                   Sector = x.TimingSector,
                                                                   SectorChange = prev != null && prev.Sector < x.TimingSector,
                                                                   State = x.State,
                                                                   StateUnconfirmed = x.StateUnconfirmed
                                                               }, null )
                                .Where(x => x != null));
        }
    }

    /// <summary>
    /// One flag point row. Only State and StateUnconfirmed raise change notifications; the other
    /// properties are set once when the list is built.
    /// </summary>
    public class SafetyFlagsViewModel : NotifyObject
    {
        private SafetyLightState _state;
        private bool _stateUnconfirmed;

        public int Id { get; set; }

        public int FlagPointId { get; set; }

        public string FlagPointCode { get; set; }

        public string FlagPointName { get; set; }

        public int Sector { get; set; }

        /// <summary>
        /// True when this flag starts a higher timing sector than the flag before it in sequence
        /// order.
        /// </summary>
        public bool SectorChange { get; set; }

        public bool StateUnconfirmed
        {
            get => _stateUnconfirmed;
            set => Set(ref _stateUnconfirmed, value, nameof(StateUnconfirmed));
        }

        public SafetyLightState State
        {
            get => _state;
            set => Set(ref _state, value, nameof(State));
        }
    }
}
