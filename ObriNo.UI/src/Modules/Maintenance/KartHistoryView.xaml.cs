/*
 * Code-behind for the kart history user control; the constructor only builds the XAML-defined UI
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartHistoryView.xaml
    /// </summary>
    public partial class KartHistoryView : UserControl
    {
        public KartHistoryView()
        {
            this.InitializeComponent();
        }
    }
}
