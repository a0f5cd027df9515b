using System;
using System.Globalization;
using System.Windows.Data;

namespace ObriNo.UI.Converters
{
    /// <summary>
    /// Shows a nullable short as text; empty text reads back as null, and text that is not a
    /// short throws, which a binding that validates on exceptions shows as an error.
    /// </summary>
    public class NullableShortConverter : IValueConverter
    {
        public static readonly NullableShortConverter Instance = new NullableShortConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is short number ? number.ToString(culture) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return short.Parse(text.Trim(), NumberStyles.Integer, culture);
        }
    }
}
