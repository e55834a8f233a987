/*
 * Holds one user's display preferences: date format, locale, time zone, decimal and thousands
 * symbols, records per page and AutoFit.
 */
namespace BravaTia.Server.VO
{
    internal class UserSettingsDetails
    {
        public string UserName { get; set; }
        public string DateFormat { get; set; }
        public string Locale { get; set; }
        public string TimeZone { get; set; }        
        public string DecimalSymbol { get; set; }
        public string ThousandsSeparator { get; set; }
        public int RecordsPerPage { get; set; }
        public bool AutoFit { get; set; }
    }
}
