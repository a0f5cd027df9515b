/*
 * Decides whether a points scheme gives later positions more points by comparing the average
 * points of its first and last four scoring positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Extensions
{
    public static class PointsSchemeBaseExtensions
    {
        public static bool IsAscending(this PointsSchemeBase pointScheme)
        {
            if (pointScheme == null)
            {
                return false;
            }

            // Samples positions 1 to 75 and keeps values above zero; a null value fails the lifted
            // comparison and drops out.
            List<double> pointValues = Enumerable.Range(1, 75)
                .Select(x => pointScheme.GetPointsValue((short)x))
                .Where(x => x > 0)
                .Select(x => x.Value)
                .ToList();

            List<double> first = pointValues.Take(4).ToList();
            // Example: values 10, 8, 6, 4, 2, 1 give averages 7 and 3.25, so the result is false.
            List<double> last = pointValues.Skip(pointValues.Count - 4).ToList();

            double accFirst = first.Average(x => x);
            double accSecond = last.Average(x => x);

            return accFirst < accSecond;
        }
    }
}
