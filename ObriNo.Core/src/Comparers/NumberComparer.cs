using System;
using System.Collections.Generic;

namespace ObriNo.Core.Comparers
{
    /// <summary>
    /// Orders competitor and kart numbers held as text the way people read them: runs of digits
    /// compare as numbers, so "2" comes before "10" and "10" before "10A"; other text compares
    /// ignoring case, and a run of digits comes before text. Null and empty come first.
    /// </summary>
    public class NumberComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
            {
                return string.IsNullOrEmpty(x) ? (string.IsNullOrEmpty(y) ? 0 : -1) : 1;
            }

            int ix = 0, iy = 0;
            while (ix < x.Length && iy < y.Length)
            {
                var digitX = char.IsDigit(x[ix]);
                var digitY = char.IsDigit(y[iy]);
                if (digitX != digitY)
                {
                    return digitX ? -1 : 1;
                }

                var endX = RunEnd(x, ix, digitX);
                var endY = RunEnd(y, iy, digitY);
                var result = digitX
                    ? CompareDigits(x.Substring(ix, endX - ix), y.Substring(iy, endY - iy))
                    : string.Compare(x.Substring(ix, endX - ix), y.Substring(iy, endY - iy), StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
                ix = endX;
                iy = endY;
            }

            if (ix < x.Length || iy < y.Length)
            {
                // One is the start of the other: the shorter comes first.
                return ix < x.Length ? 1 : -1;
            }
            // Same reading ("01" and "1", "a" and "A"): keep a fixed order.
            return string.CompareOrdinal(x, y);
        }

        private static int RunEnd(string s, int start, bool digits)
        {
            var end = start;
            while (end < s.Length && char.IsDigit(s[end]) == digits)
            {
                end++;
            }
            return end;
        }

        private static int CompareDigits(string a, string b)
        {
            a = a.TrimStart('0');
            b = b.TrimStart('0');
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        }
    }
}
