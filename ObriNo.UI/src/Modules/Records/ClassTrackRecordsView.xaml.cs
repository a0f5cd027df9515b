using System.Windows.Controls;

namespace ObriNo.UI.Modules.Records
{
    /// <summary>
    /// Interaction logic for ClassTrackRecordsView.xaml
    /// </summary>
    public partial class ClassTrackRecordsView : UserControl
    {
        public ClassTrackRecordsView()
        {
            InitializeComponent();
        }
    }
}
