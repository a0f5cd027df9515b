/*
 * Picture fit modes 0 to 3, matching the center, zoom, stretch and tile options of the picture
 * call.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum PictureEffect
    {
        Center = 0,
        Zoom = 1,
        Stretch = 2,
        Tile = 3
    }
}
