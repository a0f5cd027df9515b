/*
 * A user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public partial class LiveTimingDisplayView : UserControl
    {
        public LiveTimingDisplayView()
        {
            InitializeComponent();
        }
    }
}
