using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Points
{
    /// <summary>
    /// Interaction logic for PointSchemeView.xaml
    /// </summary>
    public partial class PointSchemeView : UserControl
    {
        public PointSchemeView()
        {
            InitializeComponent();
        }
    }
}
