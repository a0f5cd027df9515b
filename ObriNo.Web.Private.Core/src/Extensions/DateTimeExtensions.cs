/*
 * Gives the bounds of a date's day: Floor returns midnight, and Ceiling returns the last whole
 * second, so 14:30 on any day yields 23:59:59.
 */
using System;

namespace ObriNo.Web.Private.Core.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTime Floor(this DateTime date)
        {
            return date.Date;
        }

        public static DateTime Ceiling(this DateTime date)
        {
            return date.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
