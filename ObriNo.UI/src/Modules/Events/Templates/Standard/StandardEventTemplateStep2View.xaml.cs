/*
 * Declares a partial WPF user control for the second step of the standard event template, with an
 * empty parameterless constructor.
 */
namespace ObriNo.UI.Modules.Events.Templates.Standard
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for StandardEventTemplateStep2View.xaml
    /// </summary>
    public partial class StandardEventTemplateStep2View : UserControl
    {
        public StandardEventTemplateStep2View()
        {
        }
    }
}
