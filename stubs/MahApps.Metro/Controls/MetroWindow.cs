// Stand-in for MahApps.Metro.Controls.MetroWindow (not served here): a plain WPF window.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
