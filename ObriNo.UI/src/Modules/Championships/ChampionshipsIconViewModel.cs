/*
 * An empty class whose new instances serve as the Championships module's icon object.
 */
namespace ObriNo.UI.Modules.Championships
{
    public class ChampionshipsIconViewModel
    {
    }
}
