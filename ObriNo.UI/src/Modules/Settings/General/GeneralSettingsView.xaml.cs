/*
 * Partial view class for general settings whose only member in this part is a constructor with an
 * empty body.
 */
using System.Windows;
using System.Windows.Media;
using ObriNo.UI.Controls;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Settings.General
{
    /// <summary>
    /// Lógica de interacción para GeneralSettingsView.xaml
    /// </summary>
    public partial class GeneralSettingsView
    {
        /// <summary>
        /// Creating the view runs no statements of its own here.
        /// </summary>
        public GeneralSettingsView()
        {
        }
    }
}
