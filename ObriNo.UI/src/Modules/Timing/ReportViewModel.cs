/*
 * Pairs a report name with a caller-supplied asynchronous print action.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing
{
    public class ReportViewModel : NotifyObject
    {
        private readonly Func<Task> _printAction;

        public ReportViewModel(string reportName, Func<Task> printAction)
        {
            _printAction = printAction;
            ReportName = reportName;
        }

        public string ReportName { get; private set; }

        /// <summary>
        /// Awaits the stored action on each call; the ctx argument is not read.
        /// </summary>
        public async Task PrintReport(object ctx)
        {
            await _printAction.Invoke();
        }
    }
}
