using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TiminScreens
{
    /// <summary>
    /// Interaction logic for TimingDetailView.xaml
    /// </summary>
    public partial class TimingDetailView : UserControl
    {
        public TimingDetailView()
        {
        }
    }
}
