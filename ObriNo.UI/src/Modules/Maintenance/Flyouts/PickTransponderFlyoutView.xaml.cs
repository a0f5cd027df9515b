/*
 * Code-behind that only loads the transponder picker's markup and holds no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    public partial class PickTransponderFlyoutView : UserControl
    {
        public PickTransponderFlyoutView()
        {
            InitializeComponent();
        }
    }
}
