/*
 * Holds the bindable state for the notifications icon: a notification count and a flag for an
 * important notification. Both setters pass their backing field by reference to the inherited Set
 * helper, which leaves change notification to NotifyObject.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Notification
{
    public class NotificationsIconViewModel : NotifyObject
    {
        private int _numberOfNotifications;
        private bool _hasImportantNotification;

        public int NumberOfNotifications
        {
            get
            {
                return _numberOfNotifications;
            }
            set
            {
                Set(ref _numberOfNotifications, value);
            }
        }

        public bool HasImportantNotification
        {
            get
            {
                return _hasImportantNotification;
            }
            set
            {
                Set(ref _hasImportantNotification, value);
            }
        }
    }
}
