using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Penalties
{
    /// <summary>
    /// Interaction logic for PenaltySchemeView.xaml
    /// </summary>
    public partial class PenaltySchemeView : UserControl
    {
        public PenaltySchemeView()
        {
            // Loads the XAML; renaming an x:Name breaks its Caliburn.Micro convention binding.
            InitializeComponent();
        }
    }
}
