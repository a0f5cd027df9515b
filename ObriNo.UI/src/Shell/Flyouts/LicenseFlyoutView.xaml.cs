using System.Windows.Controls;

namespace ObriNo.UI.Shell.Flyouts
{
    /// <summary>
    /// Interaction logic for LicenseFlyoutView.xaml
    /// </summary>
    public partial class LicenseFlyoutView : UserControl
    {
        public LicenseFlyoutView()
        {
            // Creates the named XAML elements, which Caliburn.Micro binds to view-model members by
            // name.
            InitializeComponent();
        }
    }
}
