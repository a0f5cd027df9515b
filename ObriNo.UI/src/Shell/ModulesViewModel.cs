/*
 * On activation it rebuilds its module list from the injected modules, sorted by Order, and shows
 * the maintenance module only when the timing settings enable it. It then activates the first
 * module and the server-status and timing-control child view models. It also starts a one-second
 * Rx interval that, on the dispatcher, tells bindings to re-read CurrentTime. Deactivation
 * disposes that interval subscription, so each activate/deactivate pair starts and stops one
 * timer.
 */
namespace ObriNo.UI.Shell
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;
    using Caliburn.Micro;

    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Disposables;

    using ObriNo.UI.Modules;
    using ObriNo.Core.Extensions;
    using ObriNo.UI.Infrastructure;
    using ObriNo.UI.Modules.Maintenance;
    using ObriNo.UI.Modules.TimingControl;

    /// <summary>
    /// Main module host. It lists modules in their Order, with one active at a time, and ticks a
    /// clock every second while active. It is the app view the startup and first-time setup open
    /// (IAppViewModel).
    /// </summary>
    public class ModulesViewModel : Conductor<IScreen>.Collection.OneActive, IModulesViewModel, IAppViewModel
    {
        /// <summary>
        /// Injected sequence, re-enumerated and re-sorted on every activation by LoadModules.
        /// </summary>
        private readonly IEnumerable<IModule> _modules;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Created in OnActivateAsync and disposed in OnDeactivateAsync.
        /// </summary>
        private IDisposable _timerSubscription;

        public ModulesViewModel(IEnumerable<IModule> modules,
                                IServerStatusViewModel serverStatusViewModel,
                                ITimingControlViewModel timingControlViewModel,
                                IDispatcherScheduler dispatcherScheduler,
                                ITimingSettings timingSettings)
        {
            _modules = modules;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;

            ServerStatus = serverStatusViewModel;
            TimingControl = timingControlViewModel;
        }

        public IServerStatusViewModel ServerStatus { get; private set; }

        public ITimingControlViewModel TimingControl { get; private set; }

        /// <summary>
        /// Computed on each read; nothing stores the time, the interval only raises change
        /// notifications so bound views fetch a fresh value.
        /// </summary>
        public DateTime CurrentTime
        {
            get { return DateTime.Now; }
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);

            LoadModules();
            ServerStatus.ActivateAsync();
            TimingControl.ActivateAsync();

            // ObserveOn moves each tick onto the dispatcher scheduler before raising
            // PropertyChanged, so bound UI updates on its own thread.
            _timerSubscription = Observable.Interval(TimeSpan.FromSeconds(1d)).ObserveOn(_dispatcherScheduler).Subscribe(_ =>
                    {
                        NotifyOfPropertyChange(() => CurrentTime);
                    });
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);

            _timerSubscription.SafeDispose();
        }

        private void LoadModules()
        {
            // Clearing first keeps repeated activations from adding the same modules twice.
            Items.Clear();
            foreach (var module in _modules.OrderBy(x => x.Order))
            {
                // Every module except the maintenance one is added unconditionally; the
                // maintenance module needs EnableMaintenance.
                if(!(module is MaintenanceModuleViewModel))
                    Items.Add(module);
                else if(_timingSettings.EnableMaintenance)
                    Items.Add(module);
            }

            // First() throws if no module passed the filter; the activation task is not awaited.
            ActivateItemAsync(Items.First());
        }
    }
}
