/*
 * Holds one kart component's id, description and last work time for binding, plus a local-time
 * display string for that time. Changed forwards to a callback the owner supplies.
 */
using System;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance
{
    public class KartComponentViewModel : NotifyObject
    {
        private bool _canChanged;
        private DateTime? _lastWork;

        public int KartComponentId { get; set; }

        public string Description { get; set; }

        public DateTime? LastWork
        {
            get { return _lastWork; }
            set
            {
                Set(ref _lastWork, value);
                // FormattedLastWork is computed from LastWork, so it needs its own notification
                // for bindings to refresh.
                NotifyOfPropertyChange("FormattedLastWork");
            }
        }

        public string FormattedLastWork => LastWork?.ToLocalTime().ToString("g") ?? "No history";

        public Action ChangedCallback { get; set; }

        public bool CanChanged
        {
            get { return _canChanged; }
            set { Set(ref _canChanged, value); }
        }

        public void Changed()
        {
            ChangedCallback?.Invoke();
        }
    }
}
