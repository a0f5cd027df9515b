using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of the RMonitor feed, which can be told to send everything again.
    /// </summary>
    public class RMonitorDisplayViewModel : DisplayViewModel
    {
        private readonly Func<Task> _refresh;

        public RMonitorDisplayViewModel(Func<Task> refresh)
        {
            _refresh = refresh;
        }

        public Task Refresh()
        {
            return _refresh();
        }
    }
}
