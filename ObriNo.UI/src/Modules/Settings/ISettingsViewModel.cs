/*
 * Caliburn.Micro screen for the settings area, exposing an Order value and a Show flag.
 */
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings
{
    public interface ISettingsViewModel : IScreen
    {
        int Order { get; }

        bool Show { get; }
    }
}
