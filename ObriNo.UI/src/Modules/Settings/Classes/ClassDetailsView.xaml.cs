using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Classes
{
    /// <summary>
    /// Interaction logic for ClassDetailsView.xaml
    /// </summary>
    public partial class ClassDetailsView : UserControl
    {
        public ClassDetailsView()
        {
            // Caliburn.Micro binds controls by their x:Name, so renaming one breaks its binding.
            InitializeComponent();
        }
    }
}
