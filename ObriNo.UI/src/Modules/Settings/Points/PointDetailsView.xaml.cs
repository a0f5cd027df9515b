using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Points
{
    /// <summary>
    /// Interaction logic for PointDetailsView.xaml
    /// </summary>
    public partial class PointDetailsView : UserControl
    {
        /// <summary>
        /// XAML and the designer need this public parameterless constructor.
        /// </summary>
        public PointDetailsView()
        {
        }
    }
}
