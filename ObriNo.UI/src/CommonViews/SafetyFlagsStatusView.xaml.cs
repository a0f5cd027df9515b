using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// Interaction logic for SafetyFlagsStatusView.xaml
    /// </summary>
    public partial class SafetyFlagsStatusView : UserControl
    {
        public SafetyFlagsStatusView()
        {
            // Must run first: it creates the SafetyFlags list that conventions bind.
            InitializeComponent();
        }
    }
}
