using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ImportEventFlyoutView.xaml
    /// </summary>
    public partial class ImportEventFlyoutView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImportEventFlyoutView"/> class.
        /// </summary>
        public ImportEventFlyoutView()
        {
            // Builds the named XAML elements, which Caliburn.Micro binds by name to view model
            // members.
            InitializeComponent();
        }
    }
}
