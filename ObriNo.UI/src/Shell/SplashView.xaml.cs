using System.Windows;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The window shown while the client starts.
    /// </summary>
    public partial class SplashView : Window
    {
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
