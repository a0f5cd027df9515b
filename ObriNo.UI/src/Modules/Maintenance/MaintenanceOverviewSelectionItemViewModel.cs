/*
 * Subclasses SelectableItemViewModel without adding members, giving maintenance overview items
 * their own type.
 */
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceOverviewSelectionItemViewModel : SelectableItemViewModel
    {

    }
}
