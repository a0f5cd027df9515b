using System;

namespace ObriNo.Core
{
    /// <summary>
    /// Carries messages between parts of the system by message type.
    /// </summary>
    public interface IMessenger
    {
        /// <summary>
        /// The messages of a type sent from now on.
        /// </summary>
        IObservable<TMessage> Register<TMessage>();

        /// <summary>
        /// Sends a message to everyone registered for its type.
        /// </summary>
        void Send<TMessage>(TMessage message);
    }
}
