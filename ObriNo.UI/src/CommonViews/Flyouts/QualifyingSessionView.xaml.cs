/*
 * Code-behind for a flyout view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class QualifyingSessionView : UserControl
    {
        public QualifyingSessionView()
        {
            InitializeComponent();
        }
    }
}
