using System.Linq;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Extensions for text such as competitor numbers and decoder messages.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        ///     Whether a competitor number is odd, by its last digit: "23" and "17B" are odd. Text
        ///     with no digit is neither odd nor even.
        /// </summary>
        public static bool IsOdd(this string number)
        {
            var digit = LastDigit(number);
            return digit.HasValue && digit.Value % 2 == 1;
        }

        /// <summary>
        ///     Whether a competitor number is even, by its last digit: "10" and "4A" are even.
        /// </summary>
        public static bool IsEven(this string number)
        {
            var digit = LastDigit(number);
            return digit.HasValue && digit.Value % 2 == 0;
        }

        /// <summary>
        ///     The text with its line breaks taken out, so it fits on one log line.
        /// </summary>
        public static string StripNewLine(this string text)
        {
            return text?.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        private static int? LastDigit(string number)
        {
            var last = (number ?? string.Empty).LastOrDefault(char.IsDigit);
            return char.IsDigit(last) ? last - '0' : (int?)null;
        }
    }
}
