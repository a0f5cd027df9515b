using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TiminScreens
{
    public partial class OverdueCompetitorsView : UserControl
    {
        public OverdueCompetitorsView()
        {
            InitializeComponent();
        }
    }
}
