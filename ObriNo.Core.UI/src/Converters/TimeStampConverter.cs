/*
 * Converts between TimeStamp values and text for bindings. A TimeStamp shows as its ToString text
 * and any other value shows as null. Text typed back is tried first as seconds, then as a time
 * span, in the binding's culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ObriNo.Core.Model;

namespace ObriNo.Core.UI.Converters
{
    /// <summary>
    /// Shows a TimeStamp as its text; text typed back is read as seconds or as a time span.
    /// </summary>
    public class TimeStampConverter : IValueConverter
    {
        public static readonly TimeStampConverter Instance = new TimeStampConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TimeStamp timeStamp ? timeStamp.ToString() : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank text clears a nullable TimeStamp target; for other targets UnsetValue
                // leaves the source unchanged.
                return targetType == typeof(TimeStamp?) ? null : DependencyProperty.UnsetValue;
            }

            // Seconds win, so "90" becomes 90 seconds and never reaches the time span parse.
            if (double.TryParse(text, NumberStyles.Float, culture, out var seconds))
            {
                return new TimeStamp(seconds);
            }

            if (TimeSpan.TryParse(text, culture, out var time))
            {
                return new TimeStamp(time);
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
