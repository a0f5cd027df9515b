/*
 * Holds one row of the point-scheme list: the scheme's id, its display name and whether it is the
 * selected row.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Points
{
    public class PointSchemeViewModel : NotifyObject
    {
        private string _pointSchemeName;
        private bool _itemSelected;
        private int _pointSchemeId;

        public int PointSchemeId
        {
            get => _pointSchemeId;
            set => Set(ref _pointSchemeId, value, nameof(PointSchemeId));
        }

        public string PointSchemeName
        {
            get => _pointSchemeName;
            set => Set(ref _pointSchemeName, value, nameof(PointSchemeName));
        }

        /// <summary>
        /// Set by the owning list's selection logic, so the row can show its selected state.
        /// </summary>
        public bool ItemSelected
        {
            get => _itemSelected;
            set => Set(ref _itemSelected, value, nameof(ItemSelected));
        }
    }
}
