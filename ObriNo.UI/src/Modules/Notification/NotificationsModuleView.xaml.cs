/*
 * Partial code-behind for the notifications module's UserControl; it holds only an empty
 * constructor and no logic of its own.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification {
	/// <summary>
	/// Interaction logic for NotificationsModuleView.xaml
	/// </summary>
	public partial class NotificationsModuleView : UserControl {
		public NotificationsModuleView() {
		}
	}
}
