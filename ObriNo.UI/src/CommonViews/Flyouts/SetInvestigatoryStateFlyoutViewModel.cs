/*
 * A flyout for setting a session's sporting and technical investigatory states. Show stores the
 * session id and name, selects the list items that match the two current states and opens the
 * flyout. Save sends both selected states to the timing service and closes the flyout when the
 * service reports success. On a failure result or any exception the flyout stays open and nothing
 * else changes. Both dropdowns draw on the single InvestigatoryStates list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class SetInvestigatoryStateFlyoutViewModel : FlyoutBaseViewModel, ISetInvestigatoryStateFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _sessionName;
        private EnumItemViewModel<InvestigatoryState> _selectedTechnicalState;
        private EnumItemViewModel<InvestigatoryState> _selectedSportingState;

        public SetInvestigatoryStateFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("SetInvestigatoryState", "Set session status", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            // Holds one item for each value defined in InvestigatoryState, shared by both
            // selectors.
            InvestigatoryStates =
                new BindableCollection<EnumItemViewModel<InvestigatoryState>>(
                    Enum.GetValues(typeof(InvestigatoryState))
                        .Cast<InvestigatoryState>()
                        .Select(x=>new EnumItemViewModel<InvestigatoryState>(x)));
        }

        public void Show(int sessionId, string sessionName, InvestigatoryState sportingState, InvestigatoryState technicalState)
        {
            SessionId = sessionId;
            SessionName = sessionName;
            // FirstOrDefault returns null when no item has that value, which leaves the selection
            // empty.
            SelectedSportingState = InvestigatoryStates.FirstOrDefault(s => s.Item == sportingState);
            SelectedTechnicalState = InvestigatoryStates.FirstOrDefault(s => s.Item == technicalState);
            IsOpen = true;
        }

        /// <summary>
        /// Private and set only by Show, so Save updates the session that Show was last called
        /// with.
        /// </summary>
        private int SessionId { get; set; }

        public string SessionName { get => _sessionName; set => Set(ref _sessionName, value); }
        
        public IObservableCollection<EnumItemViewModel<InvestigatoryState>> InvestigatoryStates { get; }
        
        public EnumItemViewModel<InvestigatoryState> SelectedSportingState { get => _selectedSportingState; set => Set(ref _selectedSportingState, value); }

		public EnumItemViewModel<InvestigatoryState> SelectedTechnicalState { get => _selectedTechnicalState; set => Set(ref _selectedTechnicalState, value); }

        public async Task Save()
        {
            try
            {
                // Reads .Item from both selections. A null selection throws here, and the empty
                // catch handles it by leaving the flyout open.
                var result = await _timingServiceClient.UpdateSessionInvestigatoryState(SessionId, SelectedSportingState.Item, SelectedTechnicalState.Item);
                if (result.Success)
                {
                    IsOpen = false;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
