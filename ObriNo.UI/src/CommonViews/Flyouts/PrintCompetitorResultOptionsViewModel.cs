/*
 * Holds the options for printing competitor results: a checklist of competitors, a sort order and
 * whether sector times are hidden. SessionCompetitors must be assigned before Initialize, which
 * rebuilds the checklist sorted by number, with every entry ticked. SelectDeselctAll ticks or
 * unticks every row at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class PrintCompetitorResultOptionsViewModel : NotifyObject, IPrintOptions
    {
        private static readonly NumberComparer _numberComparer = new NumberComparer();
        private bool _hideSectorTimes;
        private bool _selectDeselctAll;
        private CompetitorResultSort _selectedSortOrder;

        public PrintCompetitorResultOptionsViewModel()
        {
            Competitors = new BindableCollection<CheckedSelectionItem<SessionCompetitor>>();
            // Enum.GetValues returns the values sorted by their underlying number, and the first
            // one becomes the default sort order.
            SortOrders = new BindableCollection<CompetitorResultSort>(Enum.GetValues(typeof(CompetitorResultSort)).Cast<CompetitorResultSort>());
            SelectedSortOrder = SortOrders.First();
        }

        public SessionCompetitor[] SessionCompetitors { get; set; }

        public IObservableCollection<CheckedSelectionItem<SessionCompetitor>> Competitors { get; }

        public IObservableCollection<CompetitorResultSort> SortOrders { get; }

        public CompetitorResultSort SelectedSortOrder
        {
            get => _selectedSortOrder;
            set => Set(ref _selectedSortOrder, value);
        }

        public bool HideSectorTimes
        {
            get => _hideSectorTimes;
            set => Set(ref _hideSectorTimes, value);
        }

        public bool SelectDeselctAll
        {
            get => _selectDeselctAll;
            set
            {
                Set(ref _selectDeselctAll, value);
                // Sets every current row; ticking single rows does not change this flag back.
                foreach (var item in Competitors)
                {
                    item.Selected = value;
                }
            }
        }

        public Task Initialize()
        {
            Competitors.Clear();
            // Set while the list is still empty, so the loop in the setter touches no rows; the
            // new rows are ticked by their own initializer.
            SelectDeselctAll = true;
            // A null SessionCompetitors leaves the checklist empty.
            if (SessionCompetitors != null)
            {
                Competitors.AddRange(SessionCompetitors.OrderBy(x => x.Number, _numberComparer)
                    .Select(
                        x =>
                        new CheckedSelectionItem<SessionCompetitor>
                        {
                            Id = x.EventCompetitorId,
                            Name = $"{x.Number} {x.Name}",
                            Item = x,
                            Selected = true
                        }));
            }

            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(true);
        }

        /// <summary>
        /// No option combination is rejected.
        /// </summary>
        public bool IsValid => true;
    }
}
