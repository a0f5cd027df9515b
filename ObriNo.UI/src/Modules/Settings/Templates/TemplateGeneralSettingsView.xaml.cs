using System.Windows.Controls;

// code file for user interaction
namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// Interaction logic for TemplateGeneralSettingsView.xaml
    /// </summary>
    public partial class TemplateGeneralSettingsView : UserControl
    {
    }
}
