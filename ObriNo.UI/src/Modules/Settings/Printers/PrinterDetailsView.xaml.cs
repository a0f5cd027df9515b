using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Printers
{
    /// <summary>
    /// Interaction logic for PrinterDetailsView.xaml
    /// </summary>
    public partial class PrinterDetailsView : UserControl
    {
        /// <summary>
        /// XAML needs a public parameterless constructor to create this control from markup.
        /// </summary>
        public PrinterDetailsView()
        {
        }
    }
}
