/*
 * An empty class returned as the TV module's icon object.
 */
namespace ObriNo.UI.Modules.Tv
{
    public class TvIconViewModel
    {
    }
}
