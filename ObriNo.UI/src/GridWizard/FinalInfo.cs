using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.GridWizard
{
    /// <summary>
    /// One final of a random heat grid, with the championship point schemes it scores.
    /// </summary>
    public class FinalInfo : NotifyObject
    {
        private string _finalName;
        private int _numberOfAutoQualifiers;
        private int _numberToPromote;

        public FinalInfo(IEnumerable<PointSchemeInfo> pointSchemes)
        {
            // A null scheme list gives a final with no schemes to choose from instead of failing.
            ChampPointSchemes = new BindableCollection<PointSchemeInfo>(pointSchemes ?? Enumerable.Empty<PointSchemeInfo>());
            SelectedChampPointsSchemes = new BindableCollection<PointSchemeInfo>();
        }

        public string FinalCode { get; set; }

        public string FinalName
        {
            get => _finalName;
            set => Set(ref _finalName, value);
        }

        public int NumberOfAutoQualifiers
        {
            get => _numberOfAutoQualifiers;
            set => Set(ref _numberOfAutoQualifiers, value);
        }

        public int NumberToPromote
        {
            get => _numberToPromote;
            set => Set(ref _numberToPromote, value);
        }

        public IObservableCollection<PointSchemeInfo> ChampPointSchemes { get; }

        public IObservableCollection<PointSchemeInfo> SelectedChampPointsSchemes { get; }

        /// <summary>
        /// Selects the schemes with the given ids; ids of no known scheme are ignored.
        /// </summary>
        public void SetSelectedChampPointSchemes(IEnumerable<int> pointSchemeIds)
        {
            // Null ids clear the selection, and duplicate ids select a scheme once. The selection
            // keeps the order of ChampPointSchemes, not the order of the ids.
            var ids = new HashSet<int>(pointSchemeIds ?? Enumerable.Empty<int>());
            // Cleared first so that a call replaces the selection instead of adding to it.
            SelectedChampPointsSchemes.Clear();
            SelectedChampPointsSchemes.AddRange(ChampPointSchemes.Where(s => ids.Contains(s.PointSchemeId)));
        }
    }
}
