using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class TrasponderMapView : UserControl
    {
        public TrasponderMapView()
        {
            InitializeComponent();
        }
    }
}
