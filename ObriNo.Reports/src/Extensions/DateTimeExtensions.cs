/*
 * Formats dates for reports as a short time followed by day, abbreviated month and year; a null
 * date gives an empty string.
 */
using System;
using System.Globalization;

namespace ObriNo.Reports.Extensions
{
    public static class DateTimeExtensions
    {
        public static string FullDate(this DateTime? date)
        {
            return !date.HasValue ? "" : FullDate(date.Value);
        }
        
        public static string FullDate(this DateTime date)
        {
            return string.Format("{0:t} {1}", date, date.AsDateOnly());
        }

        private static string AsDateOnly(this DateTime date)
        {
            var shortDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            // A culture short date pattern beginning with M puts the month first; any other
            // pattern puts the day first.
            return date.ToString(shortDatePattern.StartsWith("M") ? "MMM-d-yyy" : "d-MMM-yyy");
        }
    }
}
