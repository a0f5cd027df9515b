using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Interaction logic for TimingGridView.xaml
    /// </summary>
    public partial class TimingGridView : UserControl
    {
        public TimingGridView()
        {
        }
    }
}
