using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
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
