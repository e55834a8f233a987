/*
 * Parses an incoming XML request string once, in the constructor, and exposes three things it
 * carries: the message type from the first MESSAGE element, an export header built from MESSAGE
 * attributes, and optional paging settings from a PAGING element. The constructor runs these steps
 * in that order over the shared _xmlDoc. Any exception stops the remaining steps and sets _xmlDoc
 * to null, so TypeOfMessage stays MSG_NULL and ReqHeader or Paging may be left null. Derived
 * analyzers read _xmlDoc and _typeOfMessage afterwards, and DeserializeRequest maps any selected
 * node to a typed object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using BravaTia.Server;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;

namespace BravaTia.Server {
    public class UIRequestHeader {
        private static ILog _logger = LogManager.GetLogger(typeof(UIRequestHeader));

        /// <summary>
        /// Set to null when loading or initial parsing fails, and members that dereference it, such
        /// as DeserializeRequest, then throw NullReferenceException.
        /// </summary>
        protected XmlDocument _xmlDoc;
        protected MessageTypes _typeOfMessage = MessageTypes.MSG_NULL;
        protected RequestHeader _requestHeader;
        protected string _message;

        public PagingData Paging { get; set; }

        internal XmlDocument XmlDoc => _xmlDoc;

        internal string Message => _message;

        public UIRequestHeader(string message)
        {
            this._xmlDoc = new XmlDocument();
            try {
                this._message = message; //needed for testing purpose
                this._xmlDoc.LoadXml(message);
                // Runs before the export and paging steps, so an unknown type name or a missing
                // type attribute throws here and the catch below leaves ReqHeader and Paging
                // unset.
                this._typeOfMessage = this.GetTypeOfMessage();
                InitExportParameters();
                InitPagingData();
            } catch (XmlException xmlEx) {
                _logger.Error(string.Format("Can't load xml: {0}", message), xmlEx);
                this._xmlDoc = null;
            } catch (Exception ex) {
                _logger.Error(string.Format("Error initiating message analyzer: {0}", message), ex);
                this._xmlDoc = null;
            }
        }

        /// <summary>
        /// Virtual and called from the base constructor, so an override runs before the derived
        /// class's own constructor body has set any of its fields.
        /// </summary>
        protected virtual void InitPagingData()
        {
            Paging = GetPagingData();
        }

        public MessageTypes TypeOfMessage => _typeOfMessage;

        public RequestHeader ReqHeader => _requestHeader;

        private MessageTypes GetTypeOfMessage()
        {
            MessageTypes msgType = MessageTypes.MSG_NULL;
            if (this._xmlDoc != null) {
                // Searches the whole document, not only under ULM, and uses the first MESSAGE in
                // document order.
                var messageNodes = this._xmlDoc.GetElementsByTagName("MESSAGE");
                if (messageNodes.Count > 0) {
                    string typeOfMessage = messageNodes[0].Attributes["type"].Value;
                    // The parse ignores case, so type="msg_null" gives MSG_NULL; a name not in
                    // MessageTypes throws ArgumentException, which the constructor catches.
                    msgType = (MessageTypes) System.Enum.Parse(typeof(MessageTypes), typeOfMessage, true);
                }
            }
            return msgType;
        }


        private void InitExportParameters()
        {
            string format = "";
            string filename = "";
            string exportTimeFormat = "";
            string exportTimeZone = "";
            // The current-culture separators survive only when no /ULM/MESSAGE node exists; once
            // the node is found, a missing attribute falls back to the invariant '.' and ','
            // instead.
            string decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            string thousandsSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberGroupSeparator;

            try {
                XmlNode messageNode = this._xmlDoc.SelectSingleNode("/ULM/MESSAGE");
                if (messageNode != null) {
                    var attribute = messageNode.Attributes["format"];
                    if (attribute != null) {
                        format = attribute.Value;
                    } else {
                        format = "";
                    }

                    attribute = messageNode.Attributes["filename"];
                    if (attribute != null) {
                        filename = attribute.Value;
                    } else {
                        filename = "export";
                    }

                    attribute = messageNode.Attributes["timeformat"];
                    // An absent or blank value, or the literal text "undefined", takes the
                    // default: timeformat="undefined" gives the fallback pattern below. Real
                    // values are trimmed.
                    if (attribute != null && attribute.Value != "undefined" && !String.IsNullOrWhiteSpace(attribute.Value)) {
                        exportTimeFormat = attribute.Value.Trim();
                    } else {
                        exportTimeFormat = "yyyy-mm-dd hh:mm:ss";
                    }

                    attribute = messageNode.Attributes["timezone"];
                    if (attribute != null && attribute.Value != "undefined" && !String.IsNullOrWhiteSpace(attribute.Value)) {
                        exportTimeZone = attribute.Value.Trim();
                    } else {
                        exportTimeZone = "UTC";
                    }

                    attribute = messageNode.Attributes["decimalseparator"];
                    if (attribute != null && attribute.Value != "undefined" && !String.IsNullOrWhiteSpace(attribute.Value)) {
                        decimalSeparator = attribute.Value.Trim();
                    } else {
                        decimalSeparator = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalSeparator; // For now this is the default
                    }

                    attribute = messageNode.Attributes["thousands_separator"];
                    if (attribute != null && attribute.Value != "undefined" && !String.IsNullOrWhiteSpace(attribute.Value)) {
                        thousandsSeparator = attribute.Value.Trim();
                    } else {
                        thousandsSeparator = System.Globalization.NumberFormatInfo.InvariantInfo.NumberGroupSeparator; // For now this is the default
                    }
                }
            } catch (Exception ex) {
                _logger.Error("Error reading format data", ex);
            }
            // The header is built even after a logged failure above, carrying whatever values were
            // set before the exception.
            this._requestHeader = new RequestHeader();
            this._requestHeader.TimeFormat = exportTimeFormat;
            this._requestHeader.TimezoneStandardName = exportTimeZone;
            this._requestHeader.FileName = filename;
            this._requestHeader.XslFormat = format;
            this._requestHeader.DecimalSeparator = decimalSeparator;
            this._requestHeader.ThousandsSeparator = thousandsSeparator;
        }

        /// <summary>
        /// path is an XPath evaluated against _xmlDoc, and the selected element's outer XML must
        /// match the root element XmlSerializer expects for T. A path with no match makes node
        /// null, so OuterXml throws NullReferenceException.
        /// </summary>
        public T DeserializeRequest<T>(string path)
        {
            XmlNode node = this._xmlDoc.SelectSingleNode(path);
            T t;
            XmlSerializer ser = new XmlSerializer(typeof(T));
            using (TextReader textReader = new StringReader(node.OuterXml)) {
                t = (T)ser.Deserialize(textReader);
            }
            return (t);
        }

        private PagingData GetPagingData()
        {
            // A request without a PAGING element gives Paging null rather than an empty object.
            var pagingElement = XmlUlmContext.Create(this._xmlDoc).Ulm.GetSingleItemOrNull("PAGING");
            if (pagingElement == null) {
                return null;
            }

            // The record count comes from page_size when that lookup yields a value, else from
            // end_record, else 0, so page_size="25" end_record="100" gives 25. sort is split on
            // '|' and search_columns on ','.
            var data = new PagingData {
                StartRecord = pagingElement.GetAttribute("start_record", int.Parse, 0),
                NumOfRecord = pagingElement.GetAttribute<int?>("page_size", v => int.Parse(v)) ??
                              pagingElement.GetAttribute("end_record", int.Parse, 0),
                Sort = pagingElement.GetAttribute("sort", v => GetList(v.Trim(), '|'), null),
                Search = pagingElement.GetAttribute("search")?.Trim(),
                SearchColumns = pagingElement.GetAttribute("search_columns",
                    v => GetList(v.Trim(), ','), null),
                Direction = pagingElement.GetAttribute("dir")?.Trim(),
                ExcludeTotalCount = pagingElement.GetAttribute("exclude_total", bool.Parse, false)
            };
            return data;
        }

        /// <summary>
        /// Pieces are trimmed but empty ones are kept: "a| b||c" with '|' gives a, b, an empty
        /// string and c, and an empty input gives one empty entry.
        /// </summary>
        private List<string> GetList(string list, char separator = ',') {
            var separatedList = new List<string>();
            var values = list.Split(separator);
            for (int i = 0; i < values.Length; i++) {
                separatedList.Add(values[i].Trim());
            }
            return separatedList;
        }
    }
}
