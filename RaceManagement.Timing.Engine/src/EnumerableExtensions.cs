using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Timing.Engine
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The item followed by the rest of the sequence.
        /// </summary>
        public static IEnumerable<T> ConcatOne<T>(this T item, IEnumerable<T> rest)
        {
            return new[] { item }.Concat(rest);
        }
    }
}
