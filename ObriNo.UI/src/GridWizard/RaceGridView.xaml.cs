/*
 * Code-behind for the race grid view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.GridWizard
{
    public partial class RaceGridView : UserControl
    {
        public RaceGridView()
        {
            InitializeComponent();
        }
    }
}
