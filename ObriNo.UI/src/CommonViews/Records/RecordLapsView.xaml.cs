using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Records
{
    /// <summary>
    /// Interaction logic for RecordLapsView.xaml
    /// </summary>
    public partial class RecordLapsView : UserControl
    {
        /// <summary>
        /// Code-behind only; the layout and bindings are in the XAML.
        /// </summary>
        public RecordLapsView()
        {
            InitializeComponent();
        }
    }
}
