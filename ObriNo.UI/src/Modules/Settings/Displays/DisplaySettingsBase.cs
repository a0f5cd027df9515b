/*
 * Base view model for one display's settings that saves edits after a pause instead of on every
 * change. Property setters go through SetAndSave, which stores the value and, once a subclass has
 * set _initialized, restarts a one-second timer keyed by the property name. When that timer fires,
 * the subclass's Save runs. Subclasses load stored values through Initialise while _initialized is
 * false, so loading schedules no save, and then set it to true.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public abstract class DisplaySettingsBase : NotifyObject
    {
        private EnumItemViewModel<StartupModeInfo> _selectedStartupMode;
        private bool _enabled;
        private string _name;
        /// <summary>
        /// Subclasses set this around loading. While it is false, property changes are stored and
        /// notified but never schedule a Save.
        /// </summary>
        protected bool _initialized;
        /// <summary>
        /// Holds one one-shot timer per key, so pending saves for different properties or groups
        /// debounce independently.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        protected abstract void Save();

        protected DisplaySettingsBase()
        {
            StartupModes = new BindableCollection<EnumItemViewModel<StartupModeInfo>>(Enum.GetValues(typeof(StartupModeInfo)).Cast<StartupModeInfo>().Select(x => new EnumItemViewModel<StartupModeInfo>(x)));
        }

        public int DisplayId { get; set; }

        public string Name
        {
            get => _name;
            set { SetAndSave(ref _name, value); }
        }

        public IObservableCollection<EnumItemViewModel<StartupModeInfo>> StartupModes
        {
            get;
        }

        public EnumItemViewModel<StartupModeInfo> SelectedStartupMode
        {
            get => _selectedStartupMode;
            set => SetAndSave(ref _selectedStartupMode, value);
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                SetAndSave(ref _enabled, value);
                // This runs after every assignment, even when the value did not change, so
                // overrides must cope with repeated calls.
                EnabledChanged(value);
            }
        }

        protected virtual void EnabledChanged(bool enabled)
        {
        }

        public Func<
                SingleLineDisplaySettings,
                MultiLineDisplaySettings[],
                LiveTimingDisplaySettings,
                EflagDisplaySettings,
                SafetyLightDisplaySettings,
                FlagPointInfo[],
                RMonitorDisplaySettings,
                Task<ObriNoService.Contracts.Command.Displays.UpdateDisplaySettingsArgs.Response>> SaveFunc
        {
            get; set;
        }

        public Func<int, Task> TestFunc
        {
            get; set;
        }

        protected void Initialise(int displayId, string name, StartupModeInfo startupMode, bool enabled)
        {
            DisplayId = displayId;
            Name = name;
            // FirstOrDefault leaves SelectedStartupMode null if startupMode has no matching item.
            SelectedStartupMode = StartupModes.FirstOrDefault(x => x.Item == startupMode);
            Enabled = enabled;
        }

        protected bool SetAndSave<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            var set = Set(ref field, newValue, propertyName);
            if (set && _initialized)
                Delay(propertyName, 1000, Save);
            
            return set;
        }

        /// <summary>
        /// Debounces action by key, because each call restarts the countdown. For example, three
        /// calls 400 ms apart with delay 1000 run action once, 1000 ms after the third. Elapsed is
        /// raised on a thread-pool thread, not the UI thread.
        /// </summary>
        protected void Delay(string key, double delay, Action action)
        {
            // Add timer if doesn't exist
            if (!_timers.TryGetValue(key, out var timer) || timer.Interval != delay)
            {
                // A key reused with a different delay gets a fresh timer, and the old one is
                // disposed so it cannot also fire.
                timer?.Dispose();
                timer = new Timer(delay)
                {
                    AutoReset = false
                };
                timer.Elapsed += (sender, args) =>
                {
                    action();
                };
                _timers[key] = timer;
            }

            // Reset timer
            timer.Stop();
            timer.Start();
        }
    }
}
