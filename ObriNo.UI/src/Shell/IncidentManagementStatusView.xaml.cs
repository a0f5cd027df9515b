/*
 * Plain code-behind: the constructor loads the XAML markup and nothing else.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class IncidentManagementStatusView : UserControl
    {
        public IncidentManagementStatusView()
        {
            InitializeComponent();
        }
    }
}
