/*
 * Holds the print options for a grid report. It offers three fixed formats and preselects the one
 * matching the given default. Initialize has no work to do, and IsValid only checks that a format
 * is selected.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class PrintGridOptionsViewModel : NotifyObject, IPrintOptions
    {
        private SelectionItem<GridReportFormat> _selectedGridFormat;

        public PrintGridOptionsViewModel(GridReportFormat defaultFormat)
        {
            GridFormats = new BindableCollection<SelectionItem<GridReportFormat>>
            {
                new SelectionItem<GridReportFormat>{Name = "Full sheet", Item = GridReportFormat.GridFull },
                new SelectionItem<GridReportFormat>{Name = "Full sheet inverse", Item = GridReportFormat.GridFullInverse },
                new SelectionItem<GridReportFormat>{Name = "List", Item = GridReportFormat.GridList },
            };

            // If the default matches no entry, the first entry, "Full sheet", is selected. The
            // list always has three items, so the selection is non-null after construction and
            // IsValid starts true.
            SelectedGridFormat = GridFormats.FirstOrDefault(x => x.Item == defaultFormat) ?? GridFormats.FirstOrDefault();
        }

        public IObservableCollection<SelectionItem<GridReportFormat>> GridFormats { get; }

        public SelectionItem<GridReportFormat> SelectedGridFormat
        {
            get { return _selectedGridFormat; }
            set { Set(ref _selectedGridFormat, value, "SelectedGridFormat"); }
        }

        public Task Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsValid => SelectedGridFormat != null;
    }
}
