using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartsSelectionView.xaml
    /// </summary>
    public partial class KartsSelectionView : UserControl
    {
        public KartsSelectionView()
        {
            InitializeComponent();
        }
    }
}
