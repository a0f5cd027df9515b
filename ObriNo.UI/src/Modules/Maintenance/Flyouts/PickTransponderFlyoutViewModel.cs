/*
 * Show stores the caller's callback, clears the selection and opens the panel before loading. The
 * list therefore fills in once the service replies. Pick passes the chosen transponder's long
 * number to that callback and closes the panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Lists the known transponders; picking one hands its number to the caller and closes the
    /// panel.
    /// </summary>
    public class PickTransponderFlyoutViewModel : FlyoutBaseViewModel, IPickTransponderFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Replaced by each Show, so a pick always goes to the most recent caller.
        /// </summary>
        private Action<int> _transponderSelected;
        private TransponderInfo _selectedTransponder;

        public PickTransponderFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("PickTransponder", "Pick transponder", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Transponders = new BindableCollection<TransponderInfo>();
        }

        public IObservableCollection<TransponderInfo> Transponders { get; }

        public TransponderInfo SelectedTransponder
        {
            get => _selectedTransponder;
            set
            {
                Set(ref _selectedTransponder, value);
                NotifyOfPropertyChange(nameof(CanPick));
            }
        }

        public bool CanPick => SelectedTransponder != null;

        public async void Show(Action<int> transponderSelected)
        {
            _transponderSelected = transponderSelected;
            // Cleared so that CanPick starts false each time the panel opens.
            SelectedTransponder = null;
            IsOpen = true;

            var response = await _timingServiceClient.GetTransponders();
            if (response.Success)
            {
                Transponders.Clear();
                // Sorted by long number. On a failed reply, the previous list stays.
                Transponders.AddRange(response.Transponders.OrderBy(t => t.LongNumber));
            }
        }

        public void Pick()
        {
            // Guards against direct calls. CanPick already disables the Pick action while nothing
            // is selected.
            if (SelectedTransponder == null)
            {
                return;
            }

            _transponderSelected?.Invoke(SelectedTransponder.LongNumber);
            IsOpen = false;
        }
    }
}
