using System.Collections.Generic;

namespace ObriNo.Core.Extensions
{
    public static class HashSetExtensions
    {
        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="set">The set.</param>
        /// <param name="items">The items.</param>
        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
        {
            // Duplicates are skipped by the set; a null items argument throws.
            foreach (var item in items)
                set.Add(item);
        }
    }
}
