using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TiminScreens
{
    public partial class AlertView : UserControl
    {
        public AlertView()
        {
            InitializeComponent();
        }
    }
}
