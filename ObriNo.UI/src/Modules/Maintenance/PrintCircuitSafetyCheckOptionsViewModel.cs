using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// The print options of the circuit safety checks report: the dates to print, the last week by
    /// default; either may be left empty.
    /// </summary>
    public class PrintCircuitSafetyCheckOptionsViewModel : NotifyObject, IPrintOptions
    {
        private DateTime? _fromDate = DateTime.Today.AddDays(-7);
        private DateTime? _toDate = DateTime.Today;

        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                Set(ref _fromDate, value);
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                Set(ref _toDate, value);
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }

        public Task Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsValid => !FromDate.HasValue || !ToDate.HasValue || FromDate.Value <= ToDate.Value;
    }
}
