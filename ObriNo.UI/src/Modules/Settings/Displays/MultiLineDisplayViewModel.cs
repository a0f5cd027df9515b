/*
 * Holds the editable settings of one multi-line display and saves them back through a callback
 * once edits settle. Initialise stores the save and test callbacks, fills the COM port list, loads
 * each value and then sets _initialized. Only after that does a change made through SetAndSave
 * start a one-second timer for that property, and the save callback runs when the timer expires.
 * Test hands DisplayId to the test callback and keeps CanTest false until the callback completes.
 * Until Initialise runs, no save is scheduled and Test returns at once, because both callbacks are
 * still null.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace ObriNo.UI.Modules.Settings.Displays
{

    public class MultiLineDisplayViewModel : NotifyObject
    {
        /// <summary>
        /// Holds one one-shot timer per property name. Edits to different properties each schedule
        /// their own save, while repeated edits to the same property share one countdown.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        private EnumItemViewModel<StartupModeInfo> _selectedStartupMode;
        private Action _save;
        private Func<int, Task> _test;
        private bool _testInProgress;
        private bool _initialized;
        private string _name;
        private bool _enabled;
        private string _selectedComPort;
        private EnumItemViewModel<MultilineDisplayModelInfo> _selectedDisplayModel;
        private int _number;

        public MultiLineDisplayViewModel()
        {
            // Wraps every value of the enum in an EnumItemViewModel, and Initialise picks from
            // these lists by matching Item.
            StartupModes = new BindableCollection<EnumItemViewModel<StartupModeInfo>>(((StartupModeInfo[])Enum.GetValues(typeof(StartupModeInfo))).Cast<StartupModeInfo>().Select(x => new EnumItemViewModel<StartupModeInfo>(x)));
            DisplayModels = new BindableCollection<EnumItemViewModel<MultilineDisplayModelInfo>>(((MultilineDisplayModelInfo[])Enum.GetValues(typeof(MultilineDisplayModelInfo))).Cast<MultilineDisplayModelInfo>().Select(x => new EnumItemViewModel<MultilineDisplayModelInfo>(x)));
            ComPorts = new BindableCollection<string>();
        }

        public IObservableCollection<EnumItemViewModel<StartupModeInfo>> StartupModes { get; private set; }

        public IObservableCollection<string> ComPorts { get; private set; }

        public IObservableCollection<EnumItemViewModel<MultilineDisplayModelInfo>> DisplayModels { get; private set; }

        public int DisplayId { get; set; }

        public string Name { get => _name; set => SetAndSave(ref _name, value); }

        public EnumItemViewModel<StartupModeInfo> SelectedStartupMode { get => _selectedStartupMode; set => SetAndSave(ref _selectedStartupMode, value); }

        public bool Enabled { get => _enabled; 
            set
            {
                // CanTest reads Enabled, so its change is raised here as well.
                SetAndSave(ref _enabled, value);
                NotifyOfPropertyChange("CanTest");
            }
        }

        public string SelectedComPort { get => _selectedComPort; set => SetAndSave(ref _selectedComPort, value); }

        public int Number { get => _number; set => SetAndSave(ref _number, value); }

        public EnumItemViewModel<MultilineDisplayModelInfo> SelectedDisplayModel { get => _selectedDisplayModel; set => SetAndSave(ref _selectedDisplayModel, value); }

        /// <summary>
        /// Returns whether Set reported a change. When it did and loading has finished, the save
        /// countdown for this property starts again: typing "A" then "AB" into Name within a second
        /// restarts the Name timer, and one save runs a second after the last keystroke.
        /// </summary>
        protected bool SetAndSave<T>(ref T field, T newValue, [CallerMemberName]string propertyName = null)
        {
            var changed = Set(ref field, newValue, propertyName);
            if (changed && _initialized)
            {
                Delay(propertyName, 1000, Save);
            }
            return changed;
        }

        public bool CanTest => Enabled && !_testInProgress;
        public async Task Test()
        {
            if (_test == null)
            {
                return;
            }
            try
            {
                _testInProgress = true;
                NotifyOfPropertyChange("CanTest");
                // Exceptions from the test callback are caught and dropped, and the finally block
                // resets the flag either way so the test can be run again.
                await _test(DisplayId);
            }
            catch (Exception)
            {
            }
            finally
            {
                _testInProgress = false;
                NotifyOfPropertyChange("CanTest");
            }
        }

        private void Save()
        {
            _save();
        }

        /// <summary>
        /// Reuses the timer stored for the key unless its interval differs. In that case the old
        /// timer, or null when the key is new, is disposed and replaced. Calling Stop then Start
        /// restarts the countdown from zero. With AutoReset off the action runs once per countdown,
        /// on a thread-pool thread because no SynchronizingObject is set.
        /// </summary>
        private void Delay(string key, double delay, Action action)
        {
            if (!_timers.TryGetValue(key, out var timer) || timer.Interval != delay)
            {
                timer?.Dispose();
                timer = new Timer(delay) { AutoReset = false };
                // The handler is attached once per timer, so the action given when the timer was
                // created is the one that runs for that key.
                timer.Elapsed += (sender, args) => action();
                _timers[key] = timer;
            }

            timer.Stop();
            timer.Start();
        }

        public void Initialise(int displayId, string name, StartupModeInfo startupMode, bool enabled, string comPort, MultilineDisplayModelInfo model,
            int number, string[] comPorts, Action save, Func<int, Task> test)
        {
            _save = save;
            _test = test;
            ComPorts.Clear();
            ComPorts.AddRange(comPorts);
            DisplayId = displayId;
            Name = name;
            // Yields null when the value is not in the list.
            SelectedStartupMode = StartupModes.FirstOrDefault(x => x.Item == startupMode);
            Enabled = enabled;
            SelectedComPort = comPort;
            Number = number;
            SelectedDisplayModel = DisplayModels.FirstOrDefault(x => x.Item == model);

            // Set last, so the assignments above schedule no save on the first call. Nothing in
            // the class clears the flag again, so a later call to Initialise schedules saves for
            // every value it changes.
            _initialized = true;
        }
    }
}
