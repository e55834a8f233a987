/*
 * Receives UI requests on the port and SSL setting read from the application settings, and turns
 * each XML message into an XML reply. AnalyzeMessage parses the text with XmlAnalyzer, picks a
 * RequestProcessor handler by message type and returns that handler's string. Unknown types and
 * any exception during parsing or handling both produce the same generic error message, so the
 * caller gets an error reply rather than an exception.
 */
using System;
using QuadeVex.BravaTia.Server.Data;
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Shared.Enums;
using log4net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace QuadeVex.BravaTia.Server
{
    class UIListener : ListenerBase
    {
        public UIListener()
            : base()
        {
            // These are assigned after base() has run, so the settings values are what the
            // instance keeps, whatever the base constructor set in these inherited fields.
            _port = QuadeVex.BravaTia.Server.Properties.Settings.Default.ui_listener_port;
            _useSSL = QuadeVex.BravaTia.Server.Properties.Settings.Default.ui_listener_secure;
        }
        /// <summary>
        /// Checks the information that arrived from the UI by its type
        /// </summary>
        /// <param name="message">Message received</param>
        /// <returns>Answer to the UI</returns>
        public override string AnalyzeMessage(String message)
        {
            String toReturn = "";
            try
            {
                XmlAnalyzer analyzer = new XmlAnalyzer(message);
                switch (analyzer.TypeOfMessage)
                {
                    case MessageTypes.UI_LICENSE_INFO_REQUEST:
                        toReturn = RequestProcessor.ProcessLicenseInfoRequest(analyzer);
                        break;
                    case MessageTypes.UI_LICENSE_USAGE_REQUEST:
                        // Of all the handlers, only the usage request receives the demo flag
                        // inherited from the base class.
                        toReturn = RequestProcessor.ProcessLicenseUsageRequest(analyzer, _isDemoVersion);
                        break;
                    case MessageTypes.UI_ACTIVE_PRODUCTS_REQUEST:
                        toReturn = RequestProcessor.ProcessActiveProductsRequest(analyzer);
                        break;
                    case MessageTypes.UI_REMOVE_LICENSE_USAGE_REQUEST:
                        toReturn = RequestProcessor.ProcessRemoveLicenseRequest(analyzer);
                        break;
                    case MessageTypes.UI_UNMANAGED_WORKSTATIONS_REQUEST:
                        toReturn = RequestProcessor.ProcessUnmanagedWorkstationsRequest(analyzer);
                        break;
                    case MessageTypes.UI_STATISTICS_REQUEST:
                        toReturn = RequestProcessor.ProcessStatisticsRequest(analyzer);
                        break;
                    case MessageTypes.UI_USERS_LIST_REQ:
                        toReturn = RequestProcessor.ProcessUsersListRequest(analyzer);
                        break;
                    case MessageTypes.UI_USER_USAGE_REQUEST:
                        toReturn = RequestProcessor.ProcessUserUsageRequest(analyzer);
                        break;
                    case MessageTypes.UI_ACTIVE_PROCESSES_REQ:
                        toReturn = RequestProcessor.ProcessActiveUsersListRequest(analyzer);
                        break;
                    default:
                        // An unknown message type gets the same reply as a caught exception, but
                        // without a log entry.
                        toReturn = XMLBuilder.BuildErrorMessage("Server Error");
                        break;
                }
            }
            catch (Exception ex)
            {
                toReturn = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Server Error", ex);
            }
            return toReturn;
        }
    }
}
