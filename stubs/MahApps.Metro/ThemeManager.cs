// Stand-in for MahApps.Metro.ThemeManager, Accent and AppTheme (not served here): themes are named
// resource dictionaries; changing the app style swaps the theme's dictionary in the application's
// merged resources.
using System;
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro
{
    /// <summary>
    /// Themes and accents are kept by name, ignoring case. Only themes added through AddAppTheme
    /// exist, none of the MahApps built-in ones such as BaseLight, and every accent carries an
    /// empty dictionary.
    /// </summary>
    public class Accent
    {
        public Accent(string name, ResourceDictionary resources)
        {
            Name = name;
            Resources = resources;
        }

        public string Name { get; }

        public ResourceDictionary Resources { get; }
    }

    public class AppTheme
    {
        public AppTheme(string name, ResourceDictionary resources)
        {
            Name = name;
            Resources = resources;
        }

        public string Name { get; }

        public ResourceDictionary Resources { get; }
    }

    public static class ThemeManager
    {
        private static readonly Dictionary<string, AppTheme> AppThemes = new Dictionary<string, AppTheme>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Accent> Accents = new Dictionary<string, Accent>(StringComparer.OrdinalIgnoreCase);

        public static bool AddAppTheme(string name, ResourceDictionary resourceDictionary)
        {
            if (AppThemes.ContainsKey(name))
            {
                return false;
            }

            AppThemes[name] = new AppTheme(name, resourceDictionary);
            return true;
        }

        public static AppTheme GetAppTheme(string appThemeName)
        {
            return AppThemes.TryGetValue(appThemeName, out var theme) ? theme : null;
        }

        /// <summary>
        /// Accents carry no resources here: any name gives an accent of that name.
        /// </summary>
        public static Accent GetAccent(string accentName)
        {
            if (!Accents.TryGetValue(accentName, out var accent))
            {
                accent = new Accent(accentName, new ResourceDictionary());
                Accents[accentName] = accent;
            }

            return accent;
        }

        public static void ChangeAppStyle(Application app, Accent newAccent, AppTheme newTheme)
        {
            var merged = app.Resources.MergedDictionaries;
            foreach (var theme in AppThemes.Values)
            {
                merged.Remove(theme.Resources);
            }

            foreach (var accent in Accents.Values)
            {
                merged.Remove(accent.Resources);
            }

            if (newAccent != null)
            {
                merged.Add(newAccent.Resources);
            }

            if (newTheme != null)
            {
                merged.Add(newTheme.Resources);
            }
        }
    }
}
