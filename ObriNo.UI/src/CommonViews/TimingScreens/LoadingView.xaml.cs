using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for LoadingView.xaml
    /// </summary>
    public partial class LoadingView : UserControl
    {
        /// <summary>
        /// Code-behind only; the layout and bindings are in the XAML.
        /// </summary>
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
