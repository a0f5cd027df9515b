/*
 * Parses an '&'-separated key=value string into a dictionary once, at construction. Its typed
 * lookups fall back when a key is missing or its text does not parse.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class ScreenArgsParser
    {
        private Dictionary<string,string> _vals;

        public ScreenArgsParser(string args)
        {
            _vals = Parse(args);
        }

        /// <summary>
        /// If the key is missing or its text does not parse, the default is returned. The other
        /// lookups follow the same pattern: NullableIntVal returns null and IntVal(key) returns 0.
        /// </summary>
        public bool BoolVal(string key, bool defaultValue)
        {
            return _vals.TryGetValue(key, out var val) && bool.TryParse(val, out var result) ? result : defaultValue;
        }
        public int? NullableIntVal(string key)
        {
            return _vals.TryGetValue(key, out var val) && int.TryParse(val, out var result) ? result : (int?) null;
        }

        public int IntVal(string key)
        {
            return _vals.TryGetValue(key, out var val) && int.TryParse(val, out var result) ? result : 0;
        }
        public int IntVal(string key, int defaultValue )
        {
            return _vals.TryGetValue(key, out var val) && int.TryParse(val, out var result) ? result : defaultValue;
        }

        public string StringVal(string key)
        {
            return _vals.TryGetValue(key, out var val) ? val : null;
        }
    

        /// <summary>
        /// Segments that do not split on '=' into exactly two parts are dropped; for example,
        /// "a=1&amp;b&amp;c=x=y" keeps only a. For a duplicate key the lookup keeps the first
        /// value. Keys and values are not trimmed or unescaped.
        /// </summary>
        private static Dictionary<string, string> Parse(string args)
        {
            if (string.IsNullOrWhiteSpace(args))
                return new Dictionary<string, string>();
          
            return args
                .Split('&')
                .Select(a => string.IsNullOrWhiteSpace(a) ? new string[0] : a.Split('='))
                .Where(a => a.Length == 2)
                .ToLookup(a => a[0], a => a[1])
                .ToDictionary(a=>a.Key, a=>a.First());
        }
    }
}
