/*
 * Code-behind for the first step view of the standard event template, a user control with an empty
 * constructor.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
    /// <summary>
    /// Interaction logic for StandardEventTemplateStep1View.xaml
    /// </summary>
    public partial class StandardEventTemplateStep1View : UserControl
    {
        public StandardEventTemplateStep1View()
        {
        }
    }
}
