using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for TimingResultView.xaml
    /// </summary>
    public partial class TimingResultView : UserControl
    {
        public TimingResultView()
        {
        }
    }
}
