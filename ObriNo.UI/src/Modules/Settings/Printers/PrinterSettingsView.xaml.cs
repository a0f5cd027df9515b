/*
 * WPF user control code-behind whose only member is a parameterless constructor that runs no code.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Printers
{
    /// <summary>
    /// Interaction logic for PrinterSettingsView.xaml
    /// </summary>
    public partial class PrinterSettingsView : UserControl
    {
        #region [ Constructors ]

        public PrinterSettingsView()
        {
        }

        #endregion
    }
}
