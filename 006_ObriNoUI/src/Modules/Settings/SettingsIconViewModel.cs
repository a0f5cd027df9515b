using System.Windows;
using System.Windows.Controls;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Modules.Updater;

namespace ObriNo.UI.Modules.Settings
{
    /// <summary>
    /// Holds no state or behaviour.
    /// </summary>
    public class SettingsIconViewModel 
    {
        public SettingsIconViewModel()
        {
        }
    }
}
