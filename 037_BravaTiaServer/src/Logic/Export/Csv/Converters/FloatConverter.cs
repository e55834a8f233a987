/*
 * Converts float members for CsvHelper: text is parsed with a 0f fallback, and values are written
 * in the "N" number format of the member's configured culture.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System;

namespace BravaTia.Server.Logic.Export.Csv.Converters
{
    public sealed class FloatConverter : ITypeConverter
    {
        public bool CanConvertFrom(Type type)
        {
            return type == typeof(float);
        }

        public bool CanConvertTo(Type type)
        {
            return type == typeof(string);
        }

        public object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            // Null, empty or unparsable text gives 0f instead of throwing.
            return float.TryParse(text, out var result) ? result : 0f;
        }

        public string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            // With the invariant culture, 1234.5f is written as "1,234.50".
            return ((float)value).ToString("N", memberMapData.TypeConverterOptions.CultureInfo.NumberFormat);
        }
    }
}
