using System.Windows.Controls;

namespace ObriNo.UI.Shell.Flyouts
{
    /// <summary>
    /// Interaction logic for ReleaseInfoFlyoutView.xaml
    /// </summary>
    public partial class ReleaseInfoFlyoutView : UserControl
    {
        public ReleaseInfoFlyoutView()
        {
            // Loads the XAML; renaming any x:Name element breaks its Caliburn.Micro convention
            // binding.
            InitializeComponent();
        }
    }
}
