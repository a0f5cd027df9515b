/*
 * Holds the competitor-list print options: three filter flags and a checklist of race classes.
 * Each flag raises change notification through Set. The class list is built once in the
 * constructor. Initialize has nothing to load, and IsValid always reports true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events
{
    public class CompetitorListPrintOptionsViewModel
        : NotifyObject,
          IPrintOptions
    {
        private bool _printOnlyNovices;
        private bool _printOnlyUnassignedTransponders;
        private bool _printMembersOnly;

        public CompetitorListPrintOptionsViewModel(IEnumerable<RaceClassInfo> classes)
        {
            // Classes with a RaceClassId of zero or less are dropped, and every remaining class
            // starts ticked. For example, ids 0, 3 and 7 give two selected items, for 3 and 7.
            Classes = new BindableCollection<CheckedSelectionItem<RaceClassInfo>>(
                classes.Where(c => c.RaceClassId > 0)
                       .Select(c =>
                           new CheckedSelectionItem<RaceClassInfo>
                           {
                               Id = c.RaceClassId,
                               Name = c.Name,
                               Selected = true
                           }));
        }

        public bool PrintOnlyNovices
        {
            get => _printOnlyNovices;
            set => Set(ref _printOnlyNovices, value);
        }

        public bool PrintOnlyUnassignedTransponders
        {
            get => _printOnlyUnassignedTransponders;
            set => Set(ref _printOnlyUnassignedTransponders, value);
        }

        public bool PrintMembersOnly
        {
            get => _printMembersOnly;
            set => Set(ref _printMembersOnly, value);
        }

        public IObservableCollection<CheckedSelectionItem<RaceClassInfo>> Classes { get; private set; }

        /// <summary>
        /// Returns an already-completed task because no asynchronous setup is needed.
        /// </summary>
        public Task Initialize() => Task.FromResult(true);

        public bool IsValid => true;
    }
}
