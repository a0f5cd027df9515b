/*
 * Holds the displayed state of one timing loop's decoder and builds the decoder commands for its
 * context menu. The start and restart actions come in as delegates at construction, so this class
 * only decides when to offer them and awaits them when one is chosen. Most state properties store
 * through the base class's Set, while LoopCode and IsFinish are plain auto-properties.
 * ContextItems changes only when UpdateContextItems runs, so a caller must call it again after
 * RequiresStartStop, Running or the session's timing state changes.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of one timing loop's decoder, with the decoder commands its context menu offers.
    /// </summary>
    public class LoopViewModel : NotifyObject
    {
        /// <summary>
        /// Called by the "Restart decoder" item, whose handler awaits the returned task.
        /// </summary>
        private readonly Func<Task> _restartDecoder;
        /// <summary>
        /// Called the same way by the "Start decoder" item.
        /// </summary>
        private readonly Func<Task> _startDecoder;
        private bool _isConnected;
        private string _noise;
        private bool _isGpsConnected;
        private bool _isGpsSynchronized;
        private bool _requiresStartStop;
        private bool _running;
        private string _status;
        private LoopQualityInfo _quality;
        private string _connectionInfo;
        private bool _hasLoopWarning;
        private string _loopWarning;

        public LoopViewModel(string loopId, Func<Task> restartDecoder, Func<Task> startDecoder)
        {
            LoopId = loopId;
            _restartDecoder = restartDecoder;
            _startDecoder = startDecoder;
            // Empty until the first UpdateContextItems call; this same collection is cleared and
            // refilled afterwards.
            ContextItems = new BindableCollection<MenuItemViewModel>();
        }

        public string LoopId { get; }

        /// <summary>
        /// Assigned directly rather than through Set, like IsFinish below.
        /// </summary>
        public string LoopCode { get; set; }

        public bool IsFinish { get; set; }

        public IObservableCollection<MenuItemViewModel> ContextItems { get; }

        public bool IsConnected
        {
            get => _isConnected;
            set => Set(ref _isConnected, value);
        }

        public string Noise
        {
            get => _noise;
            set => Set(ref _noise, value);
        }

        public bool IsGpsConnected
        {
            get => _isGpsConnected;
            set => Set(ref _isGpsConnected, value);
        }

        public bool IsGpsSynchronized
        {
            get => _isGpsSynchronized;
            set => Set(ref _isGpsSynchronized, value);
        }

        public bool RequiresStartStop
        {
            get => _requiresStartStop;
            set => Set(ref _requiresStartStop, value);
        }

        public bool Running
        {
            get => _running;
            set => Set(ref _running, value);
        }

        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public LoopQualityInfo Quality
        {
            get => _quality;
            set => Set(ref _quality, value);
        }

        public string ConnectionInfo
        {
            get => _connectionInfo;
            set => Set(ref _connectionInfo, value);
        }

        public bool HasLoopWarning
        {
            get => _hasLoopWarning;
            set => Set(ref _hasLoopWarning, value);
        }

        public string LoopWarning
        {
            get => _loopWarning;
            set => Set(ref _loopWarning, value);
        }

        /// <summary>
        /// A decoder that is started and stopped by hand can be started while it is stopped; a
        /// restart is offered only while no session is running, since it drops passings.
        /// </summary>
        public void UpdateContextItems(TimingState timingState)
        {
            // Cleared first so repeated calls replace the menu instead of adding duplicate items.
            ContextItems.Clear();

            // Example: RequiresStartStop true, Running false and a timing state other than Running
            // gives both items; Running true during a running session gives an empty menu.
            if (RequiresStartStop && !Running)
            {
                ContextItems.Add(new MenuItemViewModel("Start decoder", async _ => await _startDecoder()));
            }

            // Any timing state other than Running offers the restart; this is the session's state,
            // separate from the decoder's own Running flag.
            if (timingState != TimingState.Running)
            {
                ContextItems.Add(new MenuItemViewModel("Restart decoder", async _ => await _restartDecoder()));
            }
        }
    }
}
