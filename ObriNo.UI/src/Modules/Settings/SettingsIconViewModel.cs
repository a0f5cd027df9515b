/*
 * Declares a class with only an empty constructor, so it holds no state or behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings
{
    public class SettingsIconViewModel 
    {
        public SettingsIconViewModel()
        {
        }
    }
}
