/*
 * WPF view code-behind that, once loaded, reads its data context as a CompetitorDetailViewModel
 * and moves keyboard focus to the CompetitorName or Number control as that view model's flags ask.
 */
using System.Windows;
using System.Windows.Controls;
using Action = System.Action;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for CompetitorDetailView.xaml
    /// </summary>
    public partial class CompetitorDetailView
    {
        public CompetitorDetailView()
        {
            this.InitializeComponent();

            this.Loaded += this.OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as CompetitorDetailViewModel;

            // If the data context is missing or of another type, focus is left where it is.
            if (vm != null)
            {
                // The name flag is checked first and returns, so it wins when both flags are set.
                if (vm.FocusName)
                {
                    this.CompetitorName.Focus();
                    return;
                }

                if (vm.FocusNumber)
                {
                    this.Number.Focus();
                    return;
                }
            }
        }
    }
}
