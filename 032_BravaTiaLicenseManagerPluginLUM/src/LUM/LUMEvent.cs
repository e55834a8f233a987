/*
 * Turns one denial section of a license server event log, given as a list of lines, into an event
 * and then into a LogAction. Parse feeds every line to ParseLine, which fills private fields from
 * fixed-label patterns, so a later line with the same label overwrites an earlier one. The message
 * text selects the event type through an exact-match lookup, and ToLogAction maps that type to a
 * denial category. Amounts go through LUMAnalyzer.ConvertNumberTo_Int and so share its static
 * culture.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.LUM.LUM
{
    /// <summary>
    /// Each instance has its own LUMTools for time conversion. Its fields start at their defaults
    /// and are filled only by ParseLine.
    /// </summary>
    internal class LUMEvent
    {
        LUMTools _lumTools = new LUMTools();

        /// <summary>
        /// Keys must equal the trimmed message text exactly, including case and the final period;
        /// any other message becomes UnknownEventType.
        /// </summary>
        private static Dictionary<string, LumEventType> MessageToEventTypeDictionary = new Dictionary<string, LumEventType>()
                                                                                       {
                                                                                           {
                                                                                               "No licenses available.",
                                                                                               LumEventType.NoLicenseAvailable
                                                                                           },
                                                                                           {
                                                                                               "No such product for this vendor.",
                                                                                               LumEventType.NoSuchProduct
                                                                                           },
                                                                                           {
                                                                                               "No such vendor.",
                                                                                               LumEventType.NoSuchVendor
                                                                                           },
                                                                                           {
                                                                                               "License is no longer granted to this user.",
                                                                                               LumEventType.LicenseNoLongerGrantedToUser
                                                                                           }
                                                                                       };

        #region regex strings

        /// <summary>
        /// These prefixes decide which branch of ParseLine handles a line, and the spacing inside
        /// them must match the log exactly. USER_ID, GROUP_ID and NODE_ID are searched anywhere in
        /// a line, not only at its start.
        /// </summary>
        private static string SEQUENCE = "Sequence     : ";
        private static string TIMESTAMP = "Time Stamp   : ";
        private static string SERVER_NAME = "Server Name  : ";
        /// <summary>
        /// Used both as a test and as a pattern. The line must start with "Vendor", whitespace,
        /// "Name", whitespace and ": ", and the rest becomes the named vendor group.
        /// </summary>
        private static string VENDOR_NAME = "^(Vendor\\s+Name\\s+: (?<vendor>.+))";
        private static string PRODUCT_NAME = "Product Name : ";
        private static string VERSION = "Version      : ";
        private static string MESSAGE = "Message      : ";
        private static string USER_ID = "User  Id: ";
        private static string GROUP_ID = "Group Id: ";
        private static string NODE_ID = "Node  Id: ";
        private static readonly string NumOfLicensesGroupName = "NumOfLicenses";

        #endregion

        #region Regex

        /// <summary>
        /// Requires a space after the digits; without it the group is empty and int.Parse in
        /// ParseLine throws, uncaught.
        /// </summary>
        static Regex REG_SEQUENCE = new Regex(@"Sequence     : (\d+) ");
        static Regex REG_TIMESTAMP = new Regex(@"Time Stamp   : (.+) Event Subtype:");
        /// <summary>
        /// Only the text after "ip:" is kept as the server name.
        /// </summary>
        static Regex REG_SERVER_NAME = new Regex(@"Server Name  : Network License Server: ip:(.*)");
        static Regex REG_VENDOR_NAME = new Regex(VENDOR_NAME);
        static Regex REG_PRODUCT_NAME = new Regex(@"Product Name : (.+) ");
        static Regex REG_VERSION = new Regex(@"Version      : (.+) Group");
        static Regex REG_MESSAGE = new Regex(@"Message      : (.+)");
        static Regex REG_USER_ID = new Regex(@"User  Id: (.+)");
        static Regex REG_GROUP_ID = new Regex(@"Group Id: (.+)");
        static Regex REG_NODE_ID = new Regex(@"Node  Id: (.+)");
        //Amount (  1): 50.0
        private static readonly Regex REG_AMOUNT = new Regex(string.Format("Amount ( *): (?<{0}>\\d+.?\\d*)", NumOfLicensesGroupName));
        #endregion

        /// <summary>
        /// Fields not found in the section keep their defaults; a missing time stamp, for example,
        /// leaves DateTime's default value. Exceptions from ParseLine reach the caller.
        /// </summary>
        internal static LUMEvent Parse(List<string> denialSection, TimeZoneInfo licSrvTimezone, System.Globalization.CultureInfo provider)
        {
            var ev = new LUMEvent();
            foreach (var line in denialSection)
            {
                ev.ParseLine(line, licSrvTimezone, provider);
            }
            return ev;
        }

        private LumEventType _eventType;
        private int _eventId;
        private DateTime _timeStamp;
        private string _serverName;
        private string _vendorName;
        private string _productName;
        private string _version;
        private string _message;
        private string _userId;
        private string _groupId;
        private string _nodeId;
        private int _amount;

        /// <summary>
        /// The first chain handles at most one labelled field per line, chosen by how the line
        /// starts. The user, group, node and amount checks after it are independent and can fire on
        /// any line, including one already handled above.
        /// </summary>
        private void ParseLine(string line, TimeZoneInfo licSrvTimezone, System.Globalization.CultureInfo provider)
        {
            if (line.StartsWith(SEQUENCE))
            {
                _eventId = int.Parse(REG_SEQUENCE.Match(line).Groups[1].Value);
            }
            else if (line.StartsWith(TIMESTAMP))
            {
                //Time Stamp   : 12:48:25 Event Subtype: 1
                string str = REG_TIMESTAMP.Match(line).Groups[1].Value.Trim();
                // The time text is converted using the license server's time zone.
                _timeStamp = _lumTools.ConvertTimeTo_UTC(str, licSrvTimezone);
            }
            else if (line.StartsWith(SERVER_NAME))
            {
                _serverName = REG_SERVER_NAME.Match(line).Groups[1].Value.Trim();
            }
            else if (Regex.Match(line, VENDOR_NAME).Success)
            {
                _vendorName = REG_VENDOR_NAME.Match(line).Groups["vendor"].Value.Trim();
            }
            else if (line.StartsWith(PRODUCT_NAME))
            {
                _productName = REG_PRODUCT_NAME.Match(line).Groups[1].Value.Trim();
            }
            else if (line.StartsWith(VERSION))
            {
                _version = REG_VERSION.Match(line).Groups[1].Value.Trim();
            }
            else if (line.StartsWith(MESSAGE))
            {
                _message = REG_MESSAGE.Match(line).Groups[1].Value.Trim();
                try
                {
                    // A message missing from the dictionary throws KeyNotFoundException, which is
                    // caught here to mark the event as unknown.
                    _eventType = MessageToEventTypeDictionary[_message];
                }
                catch (Exception)
                {
                    _eventType = LumEventType.UnknownEventType;
                }
            }

            if (line.Contains(USER_ID))
            {
                _userId = REG_USER_ID.Match(line).Groups[1].Value.Trim();
            }

            if (line.Contains(GROUP_ID))
            {
                _groupId = REG_GROUP_ID.Match(line).Groups[1].Value.Trim();
            }

            if (line.Contains(NODE_ID))
            {
                _nodeId = REG_NODE_ID.Match(line).Groups[1].Value.Trim();
            }

            // The amount group takes digits, any one character, then optional digits. For "Amount
            // (  1): 50.0" it captures "50.0", which ConvertNumberTo_Int turns into 50.
            var match = REG_AMOUNT.Match(line);
            if (match.Success)
            {
                _amount = LUMAnalyzer.ConvertNumberTo_Int(match.Groups[NumOfLicensesGroupName].Value);
            }
        }

        public LumEventType LumEventType
        {
            get { return _eventType; }
        }

        /// <summary>
        /// Only NoLicenseAvailable maps to NoLicenses; every other type, unknown included, maps to
        /// OtherErrors. The host name is the text captured after "ip:", and the workstation is the
        /// node id.
        /// </summary>
        public LogAction ToLogAction()
        {
            var logAction = new LogAction();
            logAction.ActionTimeUtc = _timeStamp;
            logAction.DenialErrorMsg = _message;
            if (_eventType == LumEventType.NoLicenseAvailable)
            {
                logAction.DenialCategory = BravaTia.Shared.Public.Enums.DenialCategory.NoLicenses;
            }
            else
            {
                logAction.DenialCategory = BravaTia.Shared.Public.Enums.DenialCategory.OtherErrors;
            }
            logAction.FeatureName = _productName;
            logAction.FeatureVersion = _version;
            logAction.LicsrvHostName = _serverName;
            logAction.UserName = _userId;
            logAction.Vendor = _vendorName;
            logAction.WorkstationName = _nodeId;
            logAction.NumOfLicenses = _amount;
            return logAction;
        }

        public override string ToString()
        {
            return string.Format("LUM event: server:{0}, vendor:{1}, product:{2}, version:{3}, message:{4}, user:{5}, timestamp:{6}, eventType:{7}",
                _serverName, _vendorName, _productName, _version, _message, _userId, _timeStamp, _eventType);
        }
    }
}
