using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// Interaction logic for IgnoredLapView.xaml
    /// </summary>
    public partial class IgnoredLapView : UserControl
    {
        public IgnoredLapView()
        {
            // Loads the XAML; elements named there stay null until this call.
            InitializeComponent();
        }
    }
}
