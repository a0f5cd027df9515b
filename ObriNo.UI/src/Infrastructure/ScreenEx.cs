/*
 * Implements a Caliburn.Micro screen with activation, deactivation, close guarding and closing,
 * and raises change notification on its properties. A conductor drives it through the explicitly
 * implemented IActivate, IDeactivate, IGuardClose and IClose members, which call protected virtual
 * hooks that subclasses override. The first activation also runs OnInitialize once, and closing
 * forgets the attached views.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Screen base with its own activation and deactivation; the display name defaults to the full
    /// type name. A conductor sets its Parent through IChild, as it does for the library's Screen.
    /// </summary>
    public class ScreenEx : ViewAware, IScreen, IChild
    {
        private bool _isActive;
        private bool _isInitialized;

        public ScreenEx()
        {
            _displayName = GetType().FullName;
        }

        private object _parent;

        public virtual object Parent
        {
            get { return _parent; }
            set
            {
                Set(ref _parent, value);
            }
        }

        private string _displayName;

        public virtual string DisplayName
        {
            get { return _displayName; }

            set { Set(ref _displayName, value); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                Set(ref _isActive, value);
            }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set
            {
                Set(ref _isInitialized, value);
            }
        }

        /// <summary>
        /// Activating an already active screen returns a completed task without running hooks or
        /// raising Activated.
        /// </summary>
        Task IActivate.ActivateAsync(CancellationToken cancellationToken)
        {
            if (IsActive)
            {
                return Task.CompletedTask;
            }

            var initialized = false;

            // OnInitialize runs only on the first activation; WasInitialized tells handlers
            // whether this call did it.
            if (!IsInitialized)
            {
                IsInitialized = initialized = true;
                OnInitialize();
            }

            // IsActive is set before OnActivate, so the hook already sees the screen as active.
            IsActive = true;
            Log.Info("Activating {0}.", this);
            OnActivate();

            return Activated(this, new ActivationEventArgs
            {
                WasInitialized = initialized
            });
        }

        protected virtual void OnInitialize() { }

        protected virtual void OnActivate() { }

        async Task IDeactivate.DeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // Runs when active, or when only initialized but closing, so a screen that is inactive
            // can still be closed; in any other case nothing happens.
            if (IsActive || (IsInitialized && close))
            {
                // AttemptingDeactivation fires while IsActive is still true, before the hook runs.
                AttemptingDeactivation(this, new DeactivationEventArgs {
                    WasClosed = close
                });

                IsActive = false;
                Log.Info("Deactivating {0}.", this);
                OnDeactivate(close);

                await Deactivated(this, new DeactivationEventArgs {
                    WasClosed = close
                });

                if (close)
                {
                    // Only a close forgets the attached views; a plain deactivation keeps them and
                    // logs a warning instead.
                    Views.Clear();
                    Log.Info("Closed {0}.", this);
                }
                else
                {
                    Log.Warn("View {0} deactivated without being closed", this);
                }
            }
        }

        /// <summary>
        /// Each event starts with a no-op handler, so raising it never needs a null check.
        /// </summary>
        public event AsyncEventHandler<ActivationEventArgs> Activated = (s, e) => Task.CompletedTask;
        public event EventHandler<DeactivationEventArgs> AttemptingDeactivation = (s, e) => { };
        public event AsyncEventHandler<DeactivationEventArgs> Deactivated = (s, e) => Task.CompletedTask;

        protected virtual void OnDeactivate(bool close) { }

        /// <summary>
        /// The default guard allows closing at once; an override can call the callback later, or
        /// with false.
        /// </summary>
        public virtual void CanClose(Action<bool> callback)
        {
            callback(true);
        }

        public virtual void TryClose(bool? dialogResult = null)
        {
            // The close action is built from the views attached at this moment and then run on the
            // UI thread.
            var viewCloseAction = PlatformProvider.Current.GetViewCloseAction(this, Views.Values, dialogResult);
            Execute.OnUIThread(() => viewCloseAction(CancellationToken.None));
        }

        Task<bool> IGuardClose.CanCloseAsync(CancellationToken cancellationToken)
        {
            // Bridges the callback guard to a task, which completes when CanClose calls back and
            // stays pending if it never does.
            var canClose = new TaskCompletionSource<bool>();
            CanClose(canClose.SetResult);
            return canClose.Task;
        }

        Task IClose.TryCloseAsync(bool? dialogResult)
        {
            // The close is requested synchronously, so the returned task is already complete.
            TryClose(dialogResult);
            return Task.CompletedTask;
        }

        /// <summary>
        /// As Set, naming the property by a lambda such as () =&gt; Foo.
        /// </summary>
        protected bool Set<T>(ref T field, T value, System.Linq.Expressions.Expression<Func<T>> propertyExpression)
        {
            return Set(ref field, value, GetPropertyName(propertyExpression));
        }

        protected static string GetPropertyName<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpression)
        {
            // Accepts only a lambda whose body is a property access: () => DisplayName gives
            // "DisplayName", while a field access or method call throws ArgumentException.
            if (propertyExpression == null)
                throw new ArgumentNullException("propertyExpression");

            var body = propertyExpression.Body as System.Linq.Expressions.MemberExpression;

            if (body == null)
                throw new ArgumentException("Invalid argument", "propertyExpression");

            var property = body.Member as System.Reflection.PropertyInfo;

            if (property == null)
                throw new ArgumentException("Argument is not a property", "propertyExpression");

            return property.Name;
        }

        /// <summary>
        /// Messages are logged under the library Screen type's name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLog(typeof(Screen));
    }
}
