using System.Windows.Media;

namespace ObriNo.UI.Extensions
{
    public static class ColorExtensions
    {
        /// <summary>
        /// The colour as #RRGGBB, the form colours are stored in; no colour gives null.
        /// </summary>
        public static string ToHtmlString(this Color? color)
        {
            return color.HasValue ? $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}" : null;
        }

        /// <summary>
        /// Reads a stored colour such as #RRGGBB or a colour name; text that is no colour gives
        /// the default.
        /// </summary>
        public static Color? ToColor(this string text, Color? defaultColor = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultColor;
            }

            try
            {
                return (Color)ColorConverter.ConvertFromString(text.Trim());
            }
            catch (System.FormatException)
            {
                return defaultColor;
            }
        }
    }
}
