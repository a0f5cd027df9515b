using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Records
{
    /// <summary>
    /// Interaction logic for RecordLapView.xaml
    /// </summary>
    public partial class RecordLapView : UserControl
    {
        public RecordLapView()
        {
        }
    }
}
