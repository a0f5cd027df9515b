using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv
{
    /// <summary>
    ///     Interaction logic for TvModuleView.xaml
    /// </summary>
    public partial class TvModuleView : UserControl
    {
        public TvModuleView()
        {
            // Loads the XAML; Caliburn.Micro binds the TabControl named Items to the view model's
            // Items by convention.
            InitializeComponent();
        }
    }
}
