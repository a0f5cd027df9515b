/*
 * Binds one notification flag to an on/off toggle. A change made through the Status setter is
 * pushed out through the toggle delegate, while UpdateState writes incoming state straight to the
 * field and only raises the notification, so reflecting outside state does not call the delegate
 * again.
 */
using System;
using System.Threading.Tasks;

using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews
{
    public class FlagViewModel : NotifyObject
    {
        private readonly Func<NotificationFlagTypeInfo, bool, Task> _toggleAction;
        private bool _status;

        public FlagViewModel(NotificationFlagTypeInfo type,
                             string name,
                             string icon,
                             Func<NotificationFlagTypeInfo, bool, Task> toggleAction)
        {
            _toggleAction = toggleAction;
            Type = type;
            Name = name;
            Icon = icon;
        }

        public NotificationFlagTypeInfo Type { get; }
        public string Name { get; }
        public string Icon { get; }

        public bool Status
        {
            get => _status;
            set
            {
                // The delegate runs only when Set returns true; assigning a value equal to the
                // current one does nothing.
                if (Set(ref _status, value))
                {
                    _toggleAction(Type, value);
                }
            }
        }

        public void UpdateState(bool isOn)
        {
            // Skips the Status setter on purpose so the new state shows in the view without
            // calling the toggle delegate.
            _status = isOn;
            NotifyOfPropertyChange(() => Status);
        }
    }
}
