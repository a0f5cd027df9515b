/*
 * Grows, writes into and cuts ranges out of a List<T> in place, padding gaps with default(T).
 */
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Pads with default(T) until the index exists, so Set(list, 3, x) on an empty list gives
        /// [d, d, d, x].
        /// </summary>
        public static void Set<T>(this List<T> list, int index, T item)
        {
            while (list.Count <= index)
            {
                list.Add(default(T));
            }

            list[index] = item;
        }

        public static List<T> Splice<T>(this List<T> list, int start, int count)
        {
            // A start equal to Count passes and yields an empty result, and a start past Count
            // returns empty.
            if (list.Count < start)
            {
                return new List<T>();
            }

            List<T> r = list.Skip(start).Take(count).ToList();
            // Removing r.Count rather than count clips a range that runs past the end.
            list.RemoveRange(start, r.Count);
            return r;
        }

        public static void EnsureSize<T>(this List<T> list, int size)
        {
            // With <=, Count ends at size + 1 or more; size 2 on an empty list adds three
            // defaults.
            while (list.Count <= size)
            {
                list.Add(default(T));
            }
        }
    }
}
