/*
 * Lists the multiline display layouts, where NotSet is the zero default, and startup modes, which
 * are numbered from one.
 */
namespace RaceManagement.Core.Model.Display
{
    public enum MultilineDisplayModel
    {
        NotSet,
        Type1,
        Type2,
        Type3,
        Type4
    }

    public enum StartupMode
    {
        Automatic = 1,
        Manual = 2,
        Disabled = 3
    }
}
