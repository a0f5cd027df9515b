using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ClubImportStep1View.xaml
    /// </summary>
	public partial class ClubImportStep1View : UserControl
    {
		public ClubImportStep1View()
		{
			// Creates the named elements that Caliburn.Micro binds to view-model members by name.
			this.InitializeComponent();
		}
    }
}
