using System;
using Caliburn.Micro;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// An action message that hands an exception thrown by its action to the given handler
    /// instead of letting it reach the dispatcher.
    /// </summary>
    public class LoggingActionMessage : ActionMessage
    {
        private readonly Action<Exception> _onError;

        public LoggingActionMessage(Action<Exception> onError)
        {
            _onError = onError;
        }

        protected override void Invoke(object eventArgs)
        {
            try
            {
                base.Invoke(eventArgs);
            }
            catch (Exception e)
            {
                _onError(e.InnerException ?? e);
            }
        }
    }
}
