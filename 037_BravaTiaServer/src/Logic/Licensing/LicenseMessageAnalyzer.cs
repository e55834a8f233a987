/*
 * Parses an XML license message once, works out its kind from the type attribute of a MESSAGE
 * element, and then lets callers read typed content matching that kind. The stored kind gates
 * every public getter: error text for Error, a feature list for Availability and vendor-defined
 * records for Vendor. If the XML cannot be loaded, the type stays Undefined, so each getter
 * returns its empty value, an empty string or null. Callers should read TypeOfMessage before
 * choosing a getter.
 */
using System.Globalization;
using System.Xml;
using BravaTia.LicenseManager.Shared.Enums;
using BravaTia.Server.VO.Licensing;
using log4net;
using System.Collections.Generic;
using System;



namespace BravaTia.Server.Logic.Licensing
{
    public class LicenseMessageAnalyzer
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseMessageAnalyzer));
        private XmlDocument _xmlDoc;

        private MessageTypes _typeOfMessage;


        public LicenseMessageAnalyzer(string message)
        {
            // The type is set before loading, so an XmlException leaves it Undefined.
            _typeOfMessage = MessageTypes.Undefined;

            _xmlDoc = new XmlDocument();
            try
            {
                _xmlDoc.LoadXml(message);
                _typeOfMessage = AnalyzeTypeOfMessage();
            }
            catch (XmlException ex)
            {
                _logger.Error("Error reading xml message. message= [" + message + "] ", ex);
                // Dropping the document is harmless to the getters, because none of them reaches
                // the document while the type is Undefined.
                _xmlDoc = null;
            }
        }

        public MessageTypes TypeOfMessage
        {
            get { return _typeOfMessage; }
        }

        /// <summary>
        /// The type is only read when exactly one MESSAGE element exists anywhere in the document.
        /// Enum.Parse ignores case, so "availability" gives Availability. A name that is not in the
        /// enum raises ArgumentException, which is logged, and the result stays Undefined.
        /// </summary>
        private MessageTypes AnalyzeTypeOfMessage()
        {
            MessageTypes v_typeOfMessage = MessageTypes.Undefined;
            if (_xmlDoc != null)
            {
                var nodes = _xmlDoc.GetElementsByTagName("MESSAGE");
                if (nodes.Count == 1)
                {
                    try
                    {
                        string strMessageType = nodes[0].Attributes["type"].Value;
                        v_typeOfMessage = (MessageTypes) Enum.Parse(typeof (MessageTypes), strMessageType, true);
                    }
                    catch (ArgumentException ex)
                    {
                        _logger.Error("Problem analyzing message type", ex);
                    }
                }
            }

            return v_typeOfMessage;
        }

        /// <summary>
        /// Returns the inner text of the first MESSAGE under a ULM element. It returns an empty
        /// string when the message is not an Error or when no such node exists.
        /// </summary>
        public string GetErrorMessage()
        {
            string v_errorMessage = "";
            if (_typeOfMessage == MessageTypes.Error)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/MESSAGE");
                if (node != null)
                {
                    v_errorMessage = node.InnerText;
                }
            }

            return v_errorMessage;
        }

        /// <summary>
        /// Returns null for a missing node or empty text. Otherwise the text is split on CRLF or LF
        /// with empty entries kept, so "a\r\nb\n" gives "a", "b" and "".
        /// </summary>
        private string[] ReadData(XmlNode dataNode)
        {
            string strData = "";
            string[] arrData = null;
            if (dataNode != null)
            {
                strData = dataNode.InnerText;
            }

            if (strData.Length > 0)
            {
                arrData = strData.Split(new string[] {"\r\n", "\n"}, StringSplitOptions.None);
            }

            return arrData;
        }

        /// <summary>
        /// Returns null, never an empty list, when the message is not Availability or has no
        /// ULM/FEATURE nodes.
        /// </summary>
        public List<FeatureAvailability> GetLicenseAvailabilityResponse()
        {
            List<FeatureAvailability> v_response = null;

            if (_typeOfMessage == MessageTypes.Availability)
            {
                if (_xmlDoc != null)
                {
                    XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/FEATURE");
                    if ((nodes != null) && (nodes.Count > 0))
                    {
                        v_response = new List<FeatureAvailability>();
                        foreach (XmlNode node in nodes)
                        {
                            FeatureAvailability featureAvailability = new FeatureAvailability();
                            featureAvailability.FeatureName = node.Attributes["name"].Value;
                            featureAvailability.VendorName = node.Attributes["vendor"].Value;
                            // Convert.ToInt32 turns "5" into 5. Non-numeric text throws
                            // FormatException, which is not caught here.
                            featureAvailability.Quantity = Convert.ToInt32(node.Attributes["quantity"].Value);
                            
                            v_response.Add(featureAvailability);
                        }
                    }
                }
            }

            return v_response;
        }


        /// <summary>
        /// Follows the same null-or-filled rule as the availability getter, for ULM/VENDOR_DEFINED
        /// nodes.
        /// </summary>
        public List<VendorDeinedInformation> GetVendorDefinedResponse()
        {
            List<VendorDeinedInformation> v_response = null;

            if (_typeOfMessage == MessageTypes.Vendor)
            {
                if (_xmlDoc != null)
                {
                    XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/VENDOR_DEFINED");
                    if ((nodes != null) && (nodes.Count > 0))
                    {
                        v_response = new List<VendorDeinedInformation>();
                        foreach (XmlNode node in nodes)
                        {
                            // InvariantCulture makes the date parsing independent of the server's
                            // regional settings.
                            CultureInfo usCulture = CultureInfo.InvariantCulture;
                            VendorDeinedInformation vendorDefinedResponse = new VendorDeinedInformation();
                            vendorDefinedResponse.Name = node.Attributes["name"].Value;
                            vendorDefinedResponse.Version = node.Attributes["version"].Value;
                            vendorDefinedResponse.VendorName =
                                node.Attributes["vendor"].Value;
                            vendorDefinedResponse.Value =
                                node.Attributes["value"].Value;
                            // An exp_date of "permanent" maps to DateTime.MaxValue, so it compares
                            // later than any real date. Any other value must match the exact
                            // four-digit year, month and day pattern, or a FormatException reaches
                            // the caller.
                            vendorDefinedResponse.ExpirationDate = node.Attributes["exp_date"].Value == "permanent" ? DateTime.MaxValue : DateTime.ParseExact(node.Attributes["exp_date"].Value, "yyyy-MM-dd", usCulture);
                            // Unlike exp_date, issued has no "permanent" case and must always be a
                            // real date.
                            vendorDefinedResponse.IssuingDate =DateTime.ParseExact(node.Attributes["issued"].Value, "yyyy-MM-dd", usCulture);
                           vendorDefinedResponse.MasterID =
                                node.Attributes["master_id"].Value;
                            
                            v_response.Add(vendorDefinedResponse);
                        }
                    }
                }
            }

            return v_response;
        }
    }
}
