using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server
{
    /// <summary>
    /// Small extension methods used across the server (namespace BravaTia.Server, so every file
    /// of the server sees them).
    /// </summary>
    public static class ServerExtensions
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for an integer such as "7014"; false for null, blank or other text.</summary>
        public static bool IsNumeric(this string value)
        {
            return long.TryParse(value?.Trim(), out _);
        }

        /// <summary>"NoLicenseAvailable" gives "No License Available".</summary>
        public static string SpaceCamelCase(this string value)
        {
            return value == null ? null : Regex.Replace(value, "(?<=[a-z0-9])([A-Z])", " $1");
        }

        public static DateTime DayStart(this DateTime date)
        {
            return date.Date;
        }

        /// <summary>The last tick of the day.</summary>
        public static DateTime DayEnd(this DateTime date)
        {
            return date.Date.AddDays(1).AddTicks(-1);
        }

        public static bool IsNull<T>(this T value) where T : class
        {
            return value == null;
        }

        /// <summary>Removes every entry the predicate picks; returns how many were removed.</summary>
        public static int RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Func<TKey, TValue, bool> predicate)
        {
            var keys = dictionary.Where(pair => predicate(pair.Key, pair.Value)).Select(pair => pair.Key).ToList();
            foreach (var key in keys)
            {
                dictionary.Remove(key);
            }
            return keys.Count;
        }
    }
}
