using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObriNo.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines whether the specified collection is empty.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection">The collection.</param>
        /// <returns>
        ///   <c>true</c> if the specified collection is empty; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEmpty<T>(this IEnumerable<T> collection)
        {
            // Any() enumerates at most one item; a null collection throws ArgumentNullException.
            return !collection.Any();
        }


        /// <summary>
        /// Executes the specified action on each item in items.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">The items.</param>
        /// <param name="action">The action.</param>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // A null sequence is treated as empty; a null action is only hit if there are items.
            if (items == null)
                return;
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Yields the initial state followed by each accumulated state.
        /// </summary>
        /// <typeparam name="T">The type of the input items.</typeparam>
        /// <typeparam name="U">The type of the state.</typeparam>
        /// <param name="input">The input.</param>
        /// <param name="next">The accumulator.</param>
        /// <param name="state">The initial state.</param>
        /// <returns></returns>
        public static IEnumerable<U> Scan<T, U>(this IEnumerable<T> input,
            Func<U, T, U> next, U state)
        {
            // The seed comes first, so n items yield n+1 results. For [1,2] with sum from 0 that
            // gives 0,1,3.
            yield return state;
            foreach (var item in input)
            {
                state = next(state, item);
                yield return state;
            }
        }

        public static IEnumerable<T> Interleave<T>(
            this IEnumerable<T> e1, IEnumerable<T> e2)
        {
            // C# comes with Enumerable.Zip but it totally stops when one e1 runs out.
            // The following code uses the enumerator pattern directly to avoid this.
            using (IEnumerator<T> enumerator1 = e1.GetEnumerator())
            {
                using (IEnumerator<T> enumerator2 = e2.GetEnumerator())
                {
                    // Items alternate from each side until both run out. For [1,2,3] and [a] the
                    // result is 1,a,2,3.
                    for (bool e, complete = false; !complete; complete = e)
                    {
                        // Read a value in turn from both e1 and e2
                        bool hasE1Ele = enumerator1.MoveNext();
                        if (hasE1Ele)
                            yield return enumerator1.Current;

                        bool hasE2Ele = enumerator2.MoveNext();
                        if (hasE2Ele)
                            yield return enumerator2.Current;

                        // stop only when e1 and e2 are both complete.
                        e = !hasE1Ele && !hasE2Ele;
                    }
                }
            }
        }

        public static IEnumerable<T> Odd<T>(this IEnumerable<T> e)
        {
            using IEnumerator<T> enumerator1 = e.GetEnumerator();
            // Yields the 1st, 3rd, 5th... items. The second MoveNext skips one item, and its
            // result is ignored.
            bool complete = false;
            while (!complete)
            {
                complete = !enumerator1.MoveNext();
                if (!complete)
                {
                    yield return enumerator1.Current;
                }
                enumerator1.MoveNext();
            }
        }

        public static IEnumerable<T> Even<T>(this IEnumerable<T> e)
        {
            using IEnumerator<T> enumerator1 = e.GetEnumerator();
            // Yields the 2nd, 4th... items; for [a,b,c] only b is returned.
            bool complete = false;
            while (!complete)
            {
                enumerator1.MoveNext();
                complete = !enumerator1.MoveNext();
                if (!complete)
                {
                    yield return enumerator1.Current;
                }
            }
        }

        public static bool SequenceEquivalent<T1Source, T2Source>(
          this IEnumerable<T1Source> first,
          IEnumerable<T2Source> second,
          Func<T1Source, T2Source, bool> comparer)
        {
            if (comparer == null)
                throw new ArgumentNullException("comparer");
            if (first == null)
                throw new ArgumentNullException("first");
            if (second == null)
                throw new ArgumentNullException("second");
            using (var enumerator1 = first.GetEnumerator())
            using (var enumerator2 = second.GetEnumerator())
            {
                while (enumerator1.MoveNext())
                {
                    // The sequences must match pairwise and be the same length; a shorter second
                    // sequence fails here.
                    if (!enumerator2.MoveNext() || !comparer(enumerator1.Current, enumerator2.Current))
                        return false;
                }
                // Any leftover item in second means the lengths differ.
                if (enumerator2.MoveNext())
                    return false;
            }
            return true;
        }

        public static IEnumerable<TResult> SelectWithPrevious<TSource, TResult>(
       this IEnumerable<TSource> source,
       Func<TResult, TSource, TResult> projection)
        {

            using (var iterator = source.GetEnumerator())
            {
                TResult previous;
                // The first projection call receives default(TResult), for example 0 or null, as
                // its previous value.
                previous = default(TResult);
                while (iterator.MoveNext())
                {
                    var result = projection(previous, iterator.Current);
                    yield return result;
                    previous = result;
                }
            }
        }

        public static IReadOnlyCollection<T> ToReadOnly<T>(this IEnumerable<T> self)
        {
            // A List is wrapped without copying, so later changes to that list show through the
            // read-only view.
            if (self is List<T> l) return new ReadOnlyCollection<T>(l);
            return new ReadOnlyCollection<T>(self.ToList());
        }

    }
}
