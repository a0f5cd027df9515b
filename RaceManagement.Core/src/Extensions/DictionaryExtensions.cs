/*
 * Returns the dictionary's value for the key, or the caller-supplied default when the key is
 * absent.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Extensions
{
    public static class DictionaryExtensions
    {
        public static TVal GetValue<TKey, TVal> (this Dictionary<TKey, TVal> self, TKey key, TVal @default)
        {
            TVal value;
            return self.TryGetValue(key, out value) ? value : @default;
        }
    }
}
