// Stand-in for System.Windows.Interactivity triggers (TriggerBase, EventTrigger, TriggerAction),
// which are not served here: an EventTrigger runs its actions when the named event of its element
// is raised.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace System.Windows.Interactivity
{
    public abstract class TriggerAction : Freezable
    {
        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        /// <summary>
        /// This stub always runs Invoke, whereas in System.Windows.Interactivity an action whose
        /// IsEnabled is false is skipped; this stub has no IsEnabled property.
        /// </summary>
        internal void CallInvoke(object parameter)
        {
            Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public abstract class TriggerBase : Freezable
    {
        /// <summary>
        /// This is a plain list, so in this stub an action added after the trigger is attached is
        /// never attached, unlike the library's TriggerActionCollection, which attaches it on add.
        /// </summary>
        public List<TriggerAction> Actions { get; } = new List<TriggerAction>();

        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = dependencyObject;
            foreach (var action in Actions)
            {
                action.Attach(dependencyObject);
            }
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            foreach (var action in Actions)
            {
                action.Detach();
            }
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        /// <summary>
        /// Unlike the library's InvokeActions, this stub raises no PreviewInvoke event first, so
        /// nothing can cancel the run.
        /// </summary>
        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
            {
                action.CallInvoke(parameter);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public class EventTrigger : TriggerBase
    {
        private Delegate _handler;
        private EventInfo _event;

        public string EventName { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            _event = AssociatedObject?.GetType().GetEvent(EventName ?? "Loaded");
            if (_event == null)
            {
                return;
            }

            var method = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            _handler = Delegate.CreateDelegate(_event.EventHandlerType, this, method);
            _event.AddEventHandler(AssociatedObject, _handler);
        }

        protected override void OnDetaching()
        {
            if (_event != null && _handler != null)
            {
                _event.RemoveEventHandler(AssociatedObject, _handler);
            }
            base.OnDetaching();
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            InvokeActions(eventArgs);
        }
    }
}
