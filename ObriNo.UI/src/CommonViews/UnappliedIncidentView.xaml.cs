/*
 * Loads the unapplied incident view's XAML; holds no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class UnappliedIncidentView : UserControl
    {
        public UnappliedIncidentView()
        {
            InitializeComponent();
        }
    }
}
