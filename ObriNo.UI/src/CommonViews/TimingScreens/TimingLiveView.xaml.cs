using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for TimingLiveView.xaml
    /// </summary>
    public partial class TimingLiveView : UserControl
    {
        /// <summary>
        /// Code-behind only; the layout and bindings are in the XAML.
        /// </summary>
        public TimingLiveView()
        {
            InitializeComponent();
        }
    }
}
