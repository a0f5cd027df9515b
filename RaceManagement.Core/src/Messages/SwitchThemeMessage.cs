/*
 * Message carrying the URI string of a theme to switch to.
 */
namespace RaceManagement.Core.Messages
{
    public class SwitchThemeMessage
    {
        public string ThemeUri { get; set; }
    }
}
