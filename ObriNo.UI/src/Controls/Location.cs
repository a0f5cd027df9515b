/*
 * Two-valued enum stored in one byte: Outside is 0, which is also its default, and Inside is 1.
 */
namespace ObriNo.UI.Controls
{
    public enum Location : byte
    {
        Outside = 0,
        Inside = 1
    }
}
