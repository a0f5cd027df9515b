/*
 * A one-way WPF converter that turns a TimeSpan, or the time of day of a DateTime, into total
 * minutes as a double; other values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObriNo.UI.Converters
{
    public class TimeOffsetConverter : IValueConverter
    {
        public static readonly TimeOffsetConverter Instance = new TimeOffsetConverter();
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var time = default(TimeSpan?);

            if (value is TimeSpan offset)
            {
                time = offset;
            }
            else if (value is DateTime dateTime)
            {
                // The date is dropped: 14:30 on any day gives 870.
                time = dateTime.TimeOfDay;
            }

            if (time.HasValue)
            {
                // Fractions are kept, so 90 seconds gives 1.5.
                return time.Value.TotalMinutes;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
