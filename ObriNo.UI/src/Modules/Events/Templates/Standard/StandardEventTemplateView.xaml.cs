namespace ObriNo.UI.Modules.Events.Templates.Standard
{

    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for StandardEventTemplateView.xaml
    /// </summary>
    public partial class StandardEventTemplateView : UserControl
    {
        /// <summary>
        /// Caliburn.Micro binds the CurrentStep name to the view-model member of that name, so
        /// renaming either side stops the current step from showing.
        /// </summary>
        public StandardEventTemplateView()
        {
        }
    }
}
