using System;
using System.Threading;

namespace ObriNo.Core
{
    /// <summary>
    ///     An IDisposable that runs an action when it is disposed; the action runs once however
    ///     often Dispose is called.
    /// </summary>
    public class DisposableAction : IDisposable
    {
        private Action _action;

        public DisposableAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}
