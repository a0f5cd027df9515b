/*
 * Builds a MessageHandler closed over a runtime message type by reflection, so callers need no
 * compile-time generic argument.
 */
using System;

namespace RaceManagement.Core.Infrastructure.PubSub
{
    public class MessageHandlerFactory
    {
        public IMessageHandler GetHandlerFor(Type messageType)
        {
            var handlerType = typeof(MessageHandler<>).MakeGenericType(messageType);
            return (IMessageHandler)Activator.CreateInstance(handlerType);
        }
    }
}
