/*
 * Declares an empty selectable-item view model for maintenance settings that adds nothing to its
 * SelectableItemViewModel base.
 */
using ObriNo.UI.CommonViews;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceSettingsSelectionViewModel : SelectableItemViewModel
    {
        public MaintenanceSettingsSelectionViewModel()
        {
        }
    }
}
