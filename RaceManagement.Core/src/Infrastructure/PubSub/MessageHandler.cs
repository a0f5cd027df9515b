/*
 * Delivers a message to every consumer registered in ConsumerRegistry for type T, after checking
 * that the message is a T.
 */
using System;

namespace RaceManagement.Core.Infrastructure.PubSub
{
    public class MessageHandler<T> : IMessageHandler
    {
        public void Handle(object message)
        {
            // A null message fails this check and throws.
            if (!(message is T))
            {
                throw new ArgumentException("message is not of type " + typeof(T), nameof(message));
            }
            var obj = (T)message;
            foreach (var consumer in ConsumerRegistry.GetConsumersFor<T>())
            {
                consumer.Consume(obj);
            }
        }
    }
}
