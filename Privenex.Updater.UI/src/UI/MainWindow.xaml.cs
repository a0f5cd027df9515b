using System.Windows;

namespace Privenex.Updater.UI {
    /// <summary>
    /// The updater window; its DataContext is the MainViewModel.
    /// </summary>
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
