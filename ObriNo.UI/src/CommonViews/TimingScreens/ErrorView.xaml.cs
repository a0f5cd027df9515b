using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : UserControl
    {
        /// <summary>
        /// Code-behind only; the layout and bindings are in the XAML.
        /// </summary>
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
