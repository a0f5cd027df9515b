// Stand-in for MahApps.Metro.Controls.Position (not served here): the side a flyout opens from.
namespace MahApps.Metro.Controls
{
    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
