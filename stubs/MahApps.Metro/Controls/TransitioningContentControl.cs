// Stand-in for MahApps.Metro.Controls.TransitioningContentControl (not served here): a content
// control that shows its content without the transition animation.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class TransitioningContentControl : ContentControl
    {
    }
}
