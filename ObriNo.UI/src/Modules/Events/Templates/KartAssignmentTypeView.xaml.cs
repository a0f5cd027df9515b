/*
 * Code-behind for the kart assignment type view; it only loads the markup through
 * InitializeComponent and holds no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates
{
    /// <summary>
    /// Interaction logic for KartAssignmentTypeView.xaml
    /// </summary>
    public partial class KartAssignmentTypeView : UserControl
    {
        public KartAssignmentTypeView()
        {
            InitializeComponent();
        }
    }
}
