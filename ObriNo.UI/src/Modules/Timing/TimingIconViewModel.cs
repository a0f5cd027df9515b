/*
 * Declares an empty class with no members, state or behaviour.
 */
namespace ObriNo.UI.Modules.Timing
{
    public class TimingIconViewModel
    {
    }
}
