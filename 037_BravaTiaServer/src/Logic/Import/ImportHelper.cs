/*
 * Reads CSV records of type T with a CsvHelper class map, either from a file or from CSV text
 * passed directly. Dates, times and numbers are parsed in the caller's own format: a culture is
 * copied from the current UI culture, then its date pattern, time pattern and number separators
 * are replaced with values from the request header.
 */
using System;
using System.Collections.Generic;
using CsvHelper;
using CsvHelper.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using BravaTia.Shared.VO;
using System.Globalization;
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.Import
{
    public class ImportHelper
    {
        public static List<T> ParseCsv<T>(string filePathOrText, bool isFilePath, Type classMap, RequestHeader requestHeader)
        {
            List<T> records = null;
            var cultureInfo = new CultureInfo(CultureInfo.CurrentUICulture.Name);
            // TimeFormat must hold a date pattern and a time pattern separated by a space. For
            // example, "dd/MM/yyyy HH:mm" gives "dd/MM/yyyy" and "HH:mm". Without a space,
            // dateFormats[1] throws IndexOutOfRangeException.
            string[] dateFormats = requestHeader.TimeFormat.Split(" ".ToCharArray());
            cultureInfo.DateTimeFormat.LongDatePattern = dateFormats[0];
            cultureInfo.DateTimeFormat.ShortDatePattern = cultureInfo.DateTimeFormat.LongDatePattern;
            cultureInfo.DateTimeFormat.LongTimePattern = dateFormats[1];
            cultureInfo.DateTimeFormat.ShortTimePattern = cultureInfo.DateTimeFormat.LongTimePattern;
            cultureInfo.NumberFormat.NumberDecimalSeparator = requestHeader.DecimalSeparator;
            cultureInfo.NumberFormat.NumberGroupSeparator = requestHeader.ThousandsSeparator;

            // When isFilePath is false, the argument is the CSV content itself, which is encoded
            // as UTF-8 into a memory stream.
            using (var reader = isFilePath ? new StreamReader(filePathOrText) : new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(filePathOrText))))
            {
                using (var csv = new CsvHelper.CsvReader(reader))
                {
                    csv.Configuration.CultureInfo = cultureInfo;
                    csv.Configuration.RegisterClassMap(classMap);
                    // Spaces are removed from each header before matching, so a column named
                    // "Start Time" matches a map member "StartTime".
                    csv.Configuration.PrepareHeaderForMatch = header =>
                    {
                        return header.Replace(" ", string.Empty).Trim();
                    };
                    csv.Configuration.TrimOptions = TrimOptions.Trim;
                    // A row is skipped only when every one of its fields is null or empty.
                    csv.Configuration.ShouldSkipRecord = record => record.All(string.IsNullOrEmpty);

                    // ToList reads every record while the reader is still open, because CsvHelper
                    // yields records lazily.
                    records = csv.GetRecords<T>().ToList();
                }
            }

            return records;
        }
    }
}
