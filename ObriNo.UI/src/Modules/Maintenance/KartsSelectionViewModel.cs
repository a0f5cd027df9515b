/*
 * Adds no members; its behaviour comes entirely from SelectableItemViewModel.
 */
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Maintenance
{
    public class KartsSelectionViewModel : SelectableItemViewModel
    {
    }
}
