/*
 * Text alignment codes 0, 1 and 2, passed to the display library's text calls.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum Alignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
