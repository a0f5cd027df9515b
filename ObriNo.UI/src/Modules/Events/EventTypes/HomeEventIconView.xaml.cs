using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    /// <summary>
    /// Interaction logic for HomeEventIconView.xaml
    /// </summary>
    public partial class HomeEventIconView : UserControl
    {
        /// <summary>
        /// XAML creates views through a public parameterless constructor, so keep this one.
        /// </summary>
        public HomeEventIconView()
        {
        }
    }
}
