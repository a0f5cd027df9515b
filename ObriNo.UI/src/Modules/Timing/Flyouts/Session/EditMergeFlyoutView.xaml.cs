namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for EditMergeFlyoutView.xaml.
    /// </summary>
    public partial class EditMergeFlyoutView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditMergeFlyoutView"/> class.
        /// </summary>
        public EditMergeFlyoutView()
        {
            // Loads the XAML; Caliburn.Micro binds each x:Name control to the view-model member of
            // that name.
            this.InitializeComponent();
        }
    }
}
