/*
 * Parses date strings by trying exact formats in order and remembering the first one that matched,
 * so the next string is tried against that format first. TryParse checks CachedFormat, then falls
 * back to StrictFormats alone, or to OptionalFormats followed by the culture's patterns, or to the
 * culture's patterns alone. Parse calls TryParse and throws FormatException when nothing matches.
 * CachedFormat is shared instance state, so strings in different layouts on one parser keep
 * replacing the cached format.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    public class CachedDateTimeParser
    {
        /// <summary>
        /// When non-empty, only these formats are searched and OptionalFormats and the culture's
        /// patterns are ignored.
        /// </summary>
        public string[] StrictFormats;

        /// <summary>
        /// Used only when StrictFormats is null or empty, and tried before the culture's own
        /// patterns.
        /// </summary>
        public string[] OptionalFormats;
        public string CachedFormat { get; set; }
        /// <summary>
        /// When true, a string that fails a cached format is rejected without searching further,
        /// and the cache is kept.
        /// </summary>
        public bool LockMatchedFormat { get; set; }

        private readonly CultureInfo _cultureInfo;

        /// <summary>
        /// With no strict or optional formats, every invariant-culture pattern is searched.
        /// </summary>
        public CachedDateTimeParser() : this(null)
        {
        }

        public CachedDateTimeParser(string[] strictFormats)
        {
            _cultureInfo = CultureInfo.InvariantCulture;
            StrictFormats = strictFormats;
            LockMatchedFormat = false;
        }

        /// <summary>
        /// StrictFormats stays null here, so the search is the optional formats followed by this
        /// culture's patterns.
        /// </summary>
        public CachedDateTimeParser(CultureInfo cultureInfo, string[] optionalFormats)
        {
            _cultureInfo = cultureInfo;
            OptionalFormats = optionalFormats;
            LockMatchedFormat = false;
        }

        public DateTime Parse(string dateStr)
        {
            if (TryParse(dateStr, out var date))
            {
                return date;
            }

            throw new FormatException("String was not recognized as a valid DateTime");
        }

        public bool TryParse(string dateStr, out DateTime date)
        {
            // The cached format is tried with the same culture the parser was built with, so a
            // culture-specific match keeps working on later lines.
            if (!string.IsNullOrWhiteSpace(CachedFormat))
            {
                // AllowWhiteSpaces lets leading, trailing and inner extra spaces through without
                // failing the match.
                if (DateTime.TryParseExact(dateStr, CachedFormat, _cultureInfo,  DateTimeStyles.AllowWhiteSpaces, out var cachedResult))
                {
                    date = cachedResult;
                    return true;
                }

                if (LockMatchedFormat)
                {
                    date = DateTime.MinValue;
                    return false;
                }

                // The cache is cleared before the search, so a string that matches nothing leaves
                // no format cached.
                CachedFormat = null;
            }

            string[] formats = null;
            if (StrictFormats != null && StrictFormats.Length > 0)
            {
                formats = StrictFormats;
            }
            else if (OptionalFormats != null && OptionalFormats.Length > 0)
            {
                // The first match in array order wins, so a format such as dd/MM/yyyy placed here
                // beats a culture pattern that would read the same text as month first.
                formats = OptionalFormats.Concat(_cultureInfo.DateTimeFormat.GetAllDateTimePatterns()).ToArray();
            }
            else
            {
                formats = _cultureInfo.DateTimeFormat.GetAllDateTimePatterns();
            }

            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr, format, _cultureInfo, DateTimeStyles.AllowWhiteSpaces, out var result))
                {
                    // The matching format becomes the cache for the next call.
                    CachedFormat = format;
                    date = result;
                    return true;
                }
            }

            // DateTime.MinValue is the out value whenever no format matches.
            date = DateTime.MinValue;
            return false;
        }
    }
}
