/*
 * WPF user control code-behind whose constructor only builds the visual tree declared in its
 * matching XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for TimingSessionView.xaml
    /// </summary>
    public partial class TimingSessionView : UserControl
    {
        public TimingSessionView()
        {
            // Without this call the control has no content and its named XAML elements stay null.
            this.InitializeComponent();
        }
    }
}
