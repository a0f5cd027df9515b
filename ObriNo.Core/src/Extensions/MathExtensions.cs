using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// Math Extensions for operations on enumerable
    /// </summary>
    public static class MathExtensions
    {
        /// <summary>
        /// Medians the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">source</exception>
        public static double Median(this IEnumerable<double> source)
        {
            // An empty source leads to ElementAt(-1) in the odd branch and throws.
            if (source == null) throw new ArgumentNullException("source");

            var data = source.OrderBy(numbers => numbers).ToList();
            var size = data.Count;
            double med;
            // Even count: the mean of the two middle values. [1,2,3,4] gives 2.5.
            if (size % 2 == 0)
            {
                int mid = size / 2;
                med = (data.ElementAt(mid - 1) + data.ElementAt(mid)) / 2;
            }
            else
            {
                // Odd count: for 5 items, 2.5 rounds away from zero to 3, giving index 2, the
                // middle value.
                var mid = size / 2D;
                mid = Math.Round(mid, MidpointRounding.AwayFromZero);
                med = data.ElementAt((int)(mid - 1));
            }
            return med;
        }

        /// <summary>
        /// Medians the specified source.
        /// </summary>
        /// <typeparam name="TSource">The type of the source.</typeparam>
        /// <param name="source">The source.</param>
        /// <param name="selector">The selector.</param>
        /// <returns></returns>
        public static double Median<TSource>(this IEnumerable<TSource> source, Func<TSource, double> selector)
        {
            return source.Select(selector).Median();
        }
    }
}
