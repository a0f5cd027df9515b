/*
 * Takes the last non-empty path segment of a live timing URL and returns the text before ".json",
 * or null when that suffix is absent.
 */
using System;

namespace RaceManagement.Core.Extensions
{
    public static class LiveTimingExtensions
    {
        public static String ExtractLiveTimingSiteName(this string liveTimingUrl)
        {
            if (string.IsNullOrWhiteSpace(liveTimingUrl))
                return null;

            var urlParts = liveTimingUrl.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (urlParts.Length < 1)
                return null;

            var jsonPart = urlParts[urlParts.Length - 1];
            var jsonSuffixIdx = jsonPart.IndexOf(".json");
            // An index of 0 or 1 also gives null, so "ab.json" yields "ab" but "a.json" yields
            // null.
            return jsonSuffixIdx <= 1 ? null : jsonPart.Substring(0, jsonSuffixIdx);
        }
    }
}
