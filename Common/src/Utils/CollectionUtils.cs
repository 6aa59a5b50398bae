/*
 * Null-safe dictionary lookup that succeeds only when the key exists and maps to a non-null value.
 */
using System.Collections.Generic;

namespace Common.Utils
{
    public static class CollectionUtils
    {
        /// <summary>
        /// Check if dictionary contains valid value for specific key where valid means non-null.
        /// </summary>
        /// <param name="dictionary">Dictionary to check.</param>
        /// <param name="key">Key to search for.</param>
        /// <returns>True when dictionary contains key and associated value is non-null.</returns>
        public static bool ContainsKeyNotNull(Dictionary<string, string> dictionary, string key)
        {
            // The null checks short-circuit before TryGetValue, which would throw on a null key. A
            // key present with a null value still gives false.
            return dictionary != null && key != null && dictionary.TryGetValue(key, out var value) && value != null;
        }
    }
}
