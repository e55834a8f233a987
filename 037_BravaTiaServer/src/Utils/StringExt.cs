/*
 * Parses a string to an int and returns null instead of failing on empty or non-numeric text.
 */
using System;

namespace BravaTia.Server.Utils
{
    public static class StringExt
    {
        public static int? TryConvertToInt(this string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            int result;
            // Text such as "12a", or a value beyond the int range, also gives null.
            if (!int.TryParse(value, out result))
            {
                return null;
            }

            return result;
        }
    } 
}
