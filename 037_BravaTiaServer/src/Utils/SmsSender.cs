using System;
using System.Linq;
using System.Net;
using log4net;

namespace BravaTia.Server
{
    /// <summary>
    /// Sends a text message through the Clickatell HTTP API (sendmsg), which answers "ID: ..." for
    /// each accepted message and "ERR: ..." otherwise.
    /// </summary>
    public class SmsSender
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SmsSender));

        public const string DefaultServerUrl = "http://api.clickatell.com/http/sendmsg";

        /// <param name="phones">One or more numbers separated by ',' or ';'.</param>
        /// <param name="unicode">"1" (or "true") sends the text as UCS-2.</param>
        public bool SendSMS(string user, string password, string phones, string apiId, string unicode, string serverUrl, string message)
        {
            bool useUnicode = unicode == "1" || string.Equals(unicode, "true", StringComparison.OrdinalIgnoreCase);
            string to = string.Join(",", (phones ?? string.Empty).Split(',', ';').Select(p => p.Trim()).Where(p => p.Length > 0));
            string text = useUnicode
                ? string.Concat((message ?? string.Empty).Select(c => ((int)c).ToString("X4")))
                : Uri.EscapeDataString(message ?? string.Empty);
            string url = $"{(string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl)}?user={Uri.EscapeDataString(user ?? "")}" +
                         $"&password={Uri.EscapeDataString(password ?? "")}&api_id={Uri.EscapeDataString(apiId ?? "")}" +
                         $"&to={Uri.EscapeDataString(to)}&text={text}{(useUnicode ? "&unicode=1" : "")}";
            try
            {
                using (var client = new WebClient())
                {
                    string reply = client.DownloadString(url);
                    _logger.Debug($"SMS gateway reply: {reply}");
                    return reply.Split('\n').Where(l => l.Trim().Length > 0).All(l => l.TrimStart().StartsWith("ID:", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to send SMS", ex);
                return false;
            }
        }
    }
}
