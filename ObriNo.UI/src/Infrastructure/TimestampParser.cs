using System;
using System.Globalization;
using ObriNo.Core.Model;

namespace ObriNo.UI.Infrastructure
{
    public static class TimestampParser
    {
        private static readonly string[] Formats =
        {
            @"m\:ss\.FFF", @"mm\:ss\.FFF", @"h\:mm\:ss\.FFF", @"m\:ss", @"mm\:ss", @"h\:mm\:ss"
        };

        /// <summary>
        /// Reads a lap time typed as seconds (43.215) or minutes and seconds (1:02.5); blank text
        /// is valid and gives no time, other text is not valid.
        /// </summary>
        public static (bool valid, TimeStamp? timeStamp) TryParseTimestamp(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return (true, null);
            }

            text = text.Trim();

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var seconds) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                return seconds >= 0 ? (true, new TimeStamp(seconds)) : (false, (TimeStamp?)null);
            }

            if (TimeSpan.TryParseExact(text, Formats, CultureInfo.InvariantCulture, out var time))
            {
                return (true, new TimeStamp(time));
            }

            return (false, null);
        }
    }
}
