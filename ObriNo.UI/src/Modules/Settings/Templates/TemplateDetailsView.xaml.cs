using System.Windows.Controls;

// code file for user interaction
namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// Interaction logic for TemplateDetailsView.xaml
    /// </summary>
    public partial class TemplateDetailsView : UserControl
    {
    }
}
