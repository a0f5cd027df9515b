using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for SessionLapsView.xaml
    /// </summary>
    public partial class SessionLapsView : UserControl
    {
        /// <summary>
        /// Code-behind only; the layout and bindings are in the XAML.
        /// </summary>
        public SessionLapsView()
        {
            InitializeComponent();
        }
    }
}
