using System.Windows.Controls;

namespace ObriNo.UI.GridWizard
{
    public partial class HeatGridsView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the view has no code of its own.
        /// </summary>
        public HeatGridsView()
        {
            InitializeComponent();
        }
    }
}
