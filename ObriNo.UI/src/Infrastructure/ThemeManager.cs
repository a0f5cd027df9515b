/*
 * Registers two app themes with MahApps.Metro from XAML resources, applies the saved choice at
 * start-up and lets the user switch between light and dark. Initialise must run first, because it
 * stores the application that SetTheme restyles. The choice is saved to a small app-data text file
 * as the enum name and read back case-insensitively, with Light as the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using MahApps.Metro;

namespace ObriNo.UI.Infrastructure
{
    public class ThemeManager : IThemeManager
    {
        private readonly ILogger _logger;
        private Application _application;

        private Theme _currentTheme;

        /// <summary>
        /// Maps each Theme value to the name it is registered under in Initialise; a value missing
        /// here makes SetTheme throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Theme, string> _themeMap = new Dictionary<Theme, string>
        {
            { Theme.Light, "PrivenexBaseLight" },
            { Theme.Dark, "PrivenexBaseDark" }
        };

        public ThemeManager(ILogger logger)
        {
            _logger = logger;
        }

        public void Initialise(Application application)
        {
            _application = application;
            MahApps.Metro.ThemeManager.AddAppTheme("PrivenexBaseLight", CreateResource(new Uri("pack://application:,,,/ObriNo.UI;component/Styles/PrivenexBaseLight.xaml")));
            MahApps.Metro.ThemeManager.AddAppTheme("PrivenexBaseDark", CreateResource(new Uri("pack://application:,,,/ObriNo.UI;component/Styles/PrivenexBaseDark.xaml")));
            SetTheme(LoadTheme());
        }

        private ResourceDictionary CreateResource(Uri resourceUrl)
        {
            var theme = new ResourceDictionary
            {
                Source = resourceUrl
            };

            // Copies keys from each merged dictionary into the top-level one, skipping keys it
            // already has, so a key defined at both levels keeps its top-level value.
            foreach (ResourceDictionary innerDictionary in theme.MergedDictionaries)
            {
                // Taken anew for each merged dictionary, so when merged dictionaries share a key,
                // the earlier one's value wins.
                var existingKeys = theme.Keys.Cast<object>().ToList();
                foreach (object key in innerDictionary.Keys)
                {
                    if (!existingKeys.Contains(key))
                    {
                        theme.Add(key, innerDictionary[key]);
                    }
                }
            }

            return theme;
        }
        
        public void SwitchTheme(Theme theme)
        {
            // Choosing the current theme neither restyles the application nor writes the file.
            if (_currentTheme == theme)
            {
                // no need to switch theme, it's already set 
                return;
            }
            
            SetTheme(theme);
            SaveTheme(theme);
        }

        private void SetTheme(Theme theme)
        {
            _currentTheme = theme;
            // The accent is always Cyan; only the base theme changes.
            MahApps.Metro.ThemeManager.ChangeAppStyle(
                _application,
                MahApps.Metro.ThemeManager.GetAccent("Cyan"),
                MahApps.Metro.ThemeManager.GetAppTheme(_themeMap[theme]));
        }

        private void SaveTheme(Theme theme)
        {
            try
            {
                var file = PrivenexFolders.GetAppDataPath("uitheme.dat");

                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.WriteAllText(file, theme.ToString());
            }
            catch (IOException e)
            {
                _logger.Error("Error saving theme", e);
            }
        }

        private Theme LoadTheme()
        {
            try
            {
                var file = PrivenexFolders.GetAppDataPath("uitheme.dat");

                if (File.Exists(file))
                {
                    Theme theme = Theme.Light;
                    // Parsing ignores case, so "dark" also gives Dark; unrecognised text falls
                    // back to Light.
                    return Enum.TryParse(File.ReadAllText(file), true, out theme) ? theme : Theme.Light;                
                }
            }
            catch (IOException e)
            {
                _logger.Error("Error loading saved theme", e);
            }
            
            return Theme.Light;
        }

        public Theme GetSelectedTheme()
        {
            // Returns the theme last applied in memory, without reading the file.
            return _currentTheme;
        }
    }
}
