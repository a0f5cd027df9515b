using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TiminScreens
{
    public partial class BestLaptimeView : UserControl
    {
        public BestLaptimeView()
        {
            InitializeComponent();
        }
    }
}
