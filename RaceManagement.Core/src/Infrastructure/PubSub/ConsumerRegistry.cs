/*
 * Keeps a process-wide map from message type to registered consumers, which message handlers query
 * to fan out each message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Infrastructure.PubSub
{
    public static class ConsumerRegistry
    {
        private static readonly Dictionary<Type, List<object>> Consumers = new Dictionary<Type, List<object>>();

        public static void Register<T>(ConsumerOf<T> consumer)
        {
            if (!Consumers.TryGetValue(typeof(T), out var list))
            {
                list = new List<object>();
                Consumers[typeof(T)] = list;
            }
            // Duplicates are not checked, so a consumer registered twice receives each message
            // twice.
            list.Add(consumer);
        }

        public static IEnumerable<ConsumerOf<T>> GetConsumersFor<T>()
        {
            if (!Consumers.TryGetValue(typeof(T), out var list))
            {
                // An unregistered type yields an empty sequence, not null.
                return new List<ConsumerOf<T>>();
            }
            return list.Cast<ConsumerOf<T>>();
        }
    }
}
