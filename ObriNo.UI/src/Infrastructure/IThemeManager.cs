/*
 * Theme contract: Initialise takes the WPF Application, SwitchTheme selects among None, Light and
 * Dark, and GetSelectedTheme reports the current choice.
 */
using System.Windows;

namespace ObriNo.UI.Infrastructure
{
    public enum Theme
    {
        None,
        Light,
        Dark
    }

    public interface IThemeManager
    {
        void Initialise(Application application);

        void SwitchTheme(Theme theme);

        Theme GetSelectedTheme();
    }
}
