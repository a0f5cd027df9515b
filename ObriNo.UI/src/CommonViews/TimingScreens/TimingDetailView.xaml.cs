using System.Linq;
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for TimingDetailView.xaml
    /// </summary>
    public partial class TimingDetailView : UserControl
    {
        public TimingDetailView()
        {
        }

        /// <summary>
        /// The view model builds the laps' context menu from its SelectedLaps, which follow the
        /// rows selected here.
        /// </summary>
        private void OnLapsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedLaps = ((TimingDetailViewModel)DataContext).SelectedLaps;
            selectedLaps.RemoveRange(e.RemovedItems.OfType<TimingDetailCompetitorLapViewModel>());
            selectedLaps.AddRange(e.AddedItems.OfType<TimingDetailCompetitorLapViewModel>());
        }
    }
}
