/*
 * Code-behind for the random grid settings view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.GridWizard
{
    public partial class RandomGridSettingsView : UserControl
    {
        public RandomGridSettingsView()
        {
            InitializeComponent();
        }
    }
}
