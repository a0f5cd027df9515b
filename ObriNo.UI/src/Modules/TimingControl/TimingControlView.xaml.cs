using System.Windows.Controls;

namespace ObriNo.UI.Modules.TimingControl
{
    /// <summary>
    ///     Interaction logic for TimingControlView.xaml
    /// </summary>
    public partial class TimingControlView : UserControl
    {
        public TimingControlView()
        {
        }
    }
}
