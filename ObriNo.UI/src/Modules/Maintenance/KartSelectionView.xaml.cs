/*
 * Code-behind for a user control whose constructor does nothing but load its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    public partial class KartSelectionView : UserControl
    {
        public KartSelectionView()
        {
            InitializeComponent();
        }
    }
}
