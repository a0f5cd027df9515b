using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TiminScreens
{
    /// <summary>
    /// Interaction logic for SessionLapView.xaml
    /// </summary>
    public partial class SessionLapView : UserControl
    {
        public SessionLapView()
        {
            InitializeComponent();
        }
    }
}
