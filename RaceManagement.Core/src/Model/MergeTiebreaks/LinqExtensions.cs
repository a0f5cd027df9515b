/*
 * Extension methods that pick ascending or descending LINQ ordering from a bool, so a caller can
 * set sort direction at run time without branching itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Adds a secondary key to an already ordered sequence; true gives ThenBy, false gives
        /// ThenByDescending.
        /// </summary>
        public static IOrderedEnumerable<TSource>  ConditionalThenBy<TSource, TKey>(this IOrderedEnumerable<TSource> source, Func<TSource, TKey> keySelector, bool ascending)
        {
            if (ascending)
            {
                return Enumerable.ThenBy(source, keySelector);
            }

            return Enumerable.ThenByDescending(source, keySelector);
        }

        /// <summary>
        /// Starts an ordering; true sorts ascending, false descending, so points can be sorted
        /// whichever way counts as better.
        /// </summary>
        public static IOrderedEnumerable<TSource> ConditionalOrderBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, bool ascending)
        {
            if (ascending)
            {
                return Enumerable.OrderBy(source, keySelector);
            }

            return Enumerable.OrderByDescending(source, keySelector);
        }
    }
}
