/*
 * Code-behind for a partial WPF UserControl whose only member here is an empty parameterless
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using ObriNo.UI.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    /// <summary>
    /// Interaction logic for HomeEventView.xaml
    /// </summary>
    public partial class HomeEventView : UserControl
    {

        public HomeEventView()
        {
        }
    }

}
