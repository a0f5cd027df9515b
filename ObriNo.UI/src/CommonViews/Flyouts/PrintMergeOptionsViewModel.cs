/*
 * Holds the print options for a merge report: a percentage difference cutoff that starts at 0, and
 * a flag fixed at construction that tells whether to show it. It is always valid and needs no
 * initialization.
 */
using ObriNo.Core.UI.Infrastructure;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class PrintMergeOptionsViewModel : NotifyObject, IPrintOptions
    {
        private int _percentageDiffCutoff;

        public PrintMergeOptionsViewModel(bool showPercentageDiffCutoff)
        {
            ShowPercentageDiffCutoff = showPercentageDiffCutoff;
            PercentageDiffCutoff = 0;
        }

        public bool ShowPercentageDiffCutoff { get; }

        public int PercentageDiffCutoff
        {
            get { return _percentageDiffCutoff; }
            set { Set(ref _percentageDiffCutoff, value, "PercentageDiffCutoff"); }
        }

        public Task Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsValid => true;
    }
}
