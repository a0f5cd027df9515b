using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for SetRaceNumbersView.xaml
    /// </summary>
    public partial class SetRaceNumbersView : UserControl
    {
        public SetRaceNumbersView()
        {
            // Save, LoadingMessage, ErrorMessage and Sessions bind to view-model members by name.
            InitializeComponent();
        }
    }
}
