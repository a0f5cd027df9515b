/*
 * Wraps a SessionInfo for display and exposes its full name and status as read-only pass-through
 * properties; the session is fixed at construction.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class QualifyingSessionViewModel : NotifyObject
    {
        public QualifyingSessionViewModel( SessionInfo session )
        {
            Session = session;
        }

        public SessionInfo Session { get; }

        public string Name => Session.FullName;

        public SessionState SessionState => Session.Status;
    }
}
