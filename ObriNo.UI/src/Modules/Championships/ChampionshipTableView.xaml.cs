/*
 * WPF user control whose constructor builds its content from the paired XAML markup.
 */
namespace ObriNo.UI.Modules.Championships {
	using System.Windows;
	using System.Windows.Controls;

	public partial class ChampionshipTableView : UserControl
	{
		public ChampionshipTableView() {
			InitializeComponent();
		}
	}
}
