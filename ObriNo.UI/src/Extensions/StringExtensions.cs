using System.Collections.Generic;
using System.Linq;

namespace ObriNo.UI.Extensions
{
    public static class StringExtensions
    {
        private const string UriSafeCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";

        /// <summary>
        /// The characters of the text that may not stand unescaped in a URI path segment, each
        /// once, in the order they first appear.
        /// </summary>
        public static IEnumerable<char> CheckForInvalidUriCharacters(this string text)
        {
            return (text ?? string.Empty).Where(c => UriSafeCharacters.IndexOf(c) < 0).Distinct();
        }
    }
}
