/*
 * Font sizes whose values equal the size number, passed directly to the display library's text,
 * static and clock calls.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum FontSize
    {
        Eight = 8, 
        Twelve = 12,
        Sixteen = 16,
        TwentyFour = 24,
        ThirtyTwo = 32,
        Forty = 40,
        FortyEight = 48,
        FiftySix = 56,
        SiztyFour = 64
    }
}
