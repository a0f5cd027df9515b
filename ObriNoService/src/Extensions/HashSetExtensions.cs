/*
 * Adds each item of a sequence to a hash set one by one; items already present are skipped by Add.
 */
using System.Collections.Generic;

namespace ObriNoService.Extensions
{
    public static class HashSetExtensions
    {
        public static void AddRange<T>(this HashSet<T> self, IEnumerable<T> items)
        {
            foreach (var item in items)
                self.Add(item);
        }
    }
}
