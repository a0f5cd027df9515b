/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships {
	public partial class ChampionshipsIconView : UserControl {
		public ChampionshipsIconView() {
			InitializeComponent();
		}
	}
}
