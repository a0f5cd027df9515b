/*
 * Computes medians: the generic method sorts a copy of the input and picks or averages the middle
 * items, and the double overloads supply an arithmetic mean as the averaging function.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Extensions
{
    public static class MathExtensions
    {
        public static T Median<T>(this IEnumerable<T> source, Func<T, T, T> avg) where T:IComparable<T>
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var ordered = from numbers in source orderby numbers select numbers;
            var list = ordered.ToList();
            var itemIndex = list.Count;

            switch (itemIndex)
            {
                case 0:
                    // Empty input returns default(T), so the double overloads return 0 instead of
                    // throwing.
                    return default (T);
                case 1:
                    return list[0];
                default:
                    if (itemIndex % 2 == 0)
                    {
                        // For 4 items mid is 2, so the items at indexes 1 and 2 are averaged.
                        var mid = itemIndex / 2;
                        var med1 = list[mid - 1];
                        var med2 = list[mid];
                        return avg(med1, med2);
                    }
                    else
                    {
                        var index = itemIndex / 2.0;
                        // For 5 items 2.5 rounds to 3, giving index 2, the middle item.
                        var mid = (int)Math.Round(index, MidpointRounding.AwayFromZero);
                        return list[mid - 1];
                    }
            }
        }

        public static double Median<TSource>(this IEnumerable<TSource> source, Func<TSource, double> selector)
        {
            return source.Select(selector).Median((v1, v2) => (v1 + v2) / 2);
        }

        public static double Median(this IEnumerable<double> values)
        {
            return values.Median((v1, v2) => (v1 + v2) / 2);
        }
    }
}
