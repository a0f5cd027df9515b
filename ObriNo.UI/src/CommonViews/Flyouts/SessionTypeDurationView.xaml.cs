/*
 * Code-behind for a WPF user control whose layout and behaviour live entirely in its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for SessionTypeDurationView.xaml
    /// </summary>
    public partial class SessionTypeDurationView : UserControl
    {
        public SessionTypeDurationView()
        {
            // Builds the elements declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
