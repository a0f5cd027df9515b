/*
 * WPF user control defined entirely by its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for UnassignTransponderView.xaml
    /// </summary>
    public partial class UnassignTransponderView : UserControl
    {
        public UnassignTransponderView()
        {
            // Loads the markup; skipping it leaves the control empty.
            InitializeComponent();
        }
    }
}
