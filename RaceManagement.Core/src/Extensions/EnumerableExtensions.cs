/*
 * Runs an action on each element of a sequence, with no result collected.
 */
using System;
using System.Collections.Generic;

namespace RaceManagement.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The loop runs at once, and an exception from the action stops it after the earlier
        /// elements were handled.
        /// </summary>
        public static void Run<T>(this IEnumerable<T> self, Action<T> action)
        {
            foreach (T x in self)
            {
                action(x);
            }
        }
    }
}
