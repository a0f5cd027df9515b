/*
 * Shuffles a list in place by repeating a Fisher–Yates pass, using one Random per thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RaceManagement.Core.Model
{
    public static class ListExtensions
    {
        public static void Shuffle<T>(this IList<T> list)
        {
            // Between 2 and 255 passes, from the time of day's ticks modulo 256.
            var reps = (byte)Math.Max(DateTime.Now.TimeOfDay.Ticks % 256, 2);
            for (var x = 0; x < reps; x++)
            {
                for (var i = list.Count - 1; i > 0; i--)
                {
                    var n = RandomWrapper.Value.Next(i + 1);
                    var value = list[i];
                    list[i] = list[n];
                    list[n] = value;
                }
            }
        }

        private static int _seed = Environment.TickCount;

        /// <summary>
        /// Each thread's Random is seeded by atomically incrementing a shared counter that starts
        /// at the tick count.
        /// </summary>
        private static readonly ThreadLocal<Random> RandomWrapper = new ThreadLocal<Random>(() =>
            new Random(Interlocked.Increment(ref _seed)));
    }
}
