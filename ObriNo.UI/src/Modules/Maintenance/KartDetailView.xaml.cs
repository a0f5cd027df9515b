using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartDetailView.xaml
    /// </summary>
    public partial class KartDetailView : UserControl
    {
        /// <summary>
        /// XAML and data templates can create this view only through this public parameterless
        /// constructor.
        /// </summary>
        public KartDetailView()
        {
        }
    }
}
