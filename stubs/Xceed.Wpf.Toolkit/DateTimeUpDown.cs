// Stand-in for Xceed.Wpf.Toolkit.DateTimeUpDown (not served here): a text box holding a date and
// time in the current culture's format.
using System;
using System.Globalization;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class DateTimeUpDown : UpDownBase<DateTime?>
    {
        protected override DateTime? ConvertTextToValue(string text)
        {
            return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var value) ? value : (DateTime?)null;
        }

        protected override string ConvertValueToText(DateTime? value)
        {
            return value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}
