/*
 * Holds one event competitor's identity, number, name, class and team details as plain
 * auto-properties that raise no change notification. Only IsInSession notifies through the
 * inherited Set, so only its changes reach bound listeners.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing
{
    public class EventCompetitorViewModel : NotifyObject
    {
        private bool _isInSession;

        public int EventCompetitorId { get; set; }

        public int RaceClassId { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string ClassCode { get; set; }

        public string SubClass { get; set; }

        public string Info { get; set; }

        public string TeamName { get; set; }

        public bool IsInSession
        {
            get => _isInSession;
            set => Set(ref _isInSession, value);
        }
    }
}
