/*
 * Shows the injected settings pages through a Caliburn conductor with one active page, and
 * supplies this module's name, icon and order.
 */
using System.Collections.Generic;
using System.Linq;

using ObriNo.UI.Modules.Settings.General;

namespace ObriNo.UI.Modules.Settings
{
    public class SettingsModuleViewModel
        : Caliburn.Micro.Conductor<ISettingsViewModel>.Collection.OneActive
          , IModule
    {
        private readonly IEnumerable<ISettingsViewModel> _settingViewModels;

        public SettingsModuleViewModel(IEnumerable<ISettingsViewModel> settingViewModels)
        {
            _settingViewModels = settingViewModels;

            Items.Clear();

            // Pages with Show false are dropped; OrderBy is stable, so pages with equal Order keep
            // their injection order.
            Items.AddRange(_settingViewModels.Where(m=>m.Show).OrderBy(x => x.Order));
        }

        public string Name => "Settings";

        public object Icon => new SettingsIconViewModel();

        public int Order => 60;
    }
}
