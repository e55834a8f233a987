/*
 * Builds and reads XML messages rooted at a ULM element through thin wrappers that each pair an
 * element with its owning document. XmlItem offers child lookup, creation and typed attribute
 * access; XmlParamContainer adds PARAM children keyed by a type attribute, XmlMessageContainer
 * manages MESSAGE children, and XmlMessage is a message holding PARAM children. A context starts
 * empty via Create() or from existing XML, and every wrapper it hands out writes into the one
 * document that AsString serializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Shared.Enums;

namespace BravaTia.Shared.XML {
    /// <summary>
    /// Ulm format
    /// </summary>
    public sealed class XmlUlmContext {
        private const string UlmNode = "ULM";

        public XmlUlmContext() {
            Document = new XmlDocument();

            var rootULM = Document.CreateElement(UlmNode);
            Ulm = new XmlMessageContainer(Document, rootULM);

            Document.AppendChild(rootULM);
        }

        /// <summary>
        /// Document comes from the element's owner so that elements created by the wrappers belong
        /// to the same document; appending a node created by another document would throw.
        /// </summary>
        private XmlUlmContext(XmlElement ulm) {
            if (ulm == null) throw new ArgumentNullException("ulm");
            if (ulm.Name != UlmNode) throw new ArgumentException(string.Format("ulm.Name != '{0}'. Actual name is '{1}'", UlmNode, ulm.Name));

            Document = ulm.OwnerDocument;
            Ulm = new XmlMessageContainer(Document, ulm);
        }

        public XmlDocument Document { get; }
        public XmlMessageContainer Ulm { get; }

        public string AsString() {
            return Document.OuterXml;
        }

        public void AttachToken(string token) {
            Ulm.SetAttribute("token", token);
        }

        public static XmlUlmContext Create() {
            return new XmlUlmContext();
        }

        /// <summary>
        /// Any failure, such as empty input, malformed XML or a missing ULM root, returns null
        /// instead of throwing.
        /// </summary>
        public static XmlUlmContext CreateOrNull(string xmlString) {
            try {
                return Create(xmlString);
            }
            catch (Exception) {
                // Ignore
                return null;
            }
        }

        public static XmlUlmContext Create(string xmlString) {

            // An empty string raises ArgumentNullException too, not only null.
            if (string.IsNullOrEmpty(xmlString)) throw new ArgumentNullException("xmlString");

            var doc = new XmlDocument();
            doc.LoadXml(xmlString);

            return Create(doc);
        }

        public static XmlUlmContext Create(XmlDocument xmlDocument) {
            if (xmlDocument == null) throw new ArgumentNullException("xmlDocument");

            // The path is evaluated from the document node, so it matches only a root element
            // named ULM; a ULM nested deeper is not found.
            var ulm = xmlDocument.SelectSingleNode(UlmNode) as XmlElement;
            if (ulm == null) {
                throw new ArgumentException("ULM node wasn't found in the document");
            }

            return new XmlUlmContext(ulm);
        }

        /// <summary>
        /// XmlItem
        /// </summary>
        public class XmlItem {
            /// <summary>
            /// document must be element's owner document, because AddElement creates children with
            /// it.
            /// </summary>
            public XmlItem(XmlDocument document, XmlElement element) {
                this.Document = document;
                this.Element = element;
            }

            public XmlDocument Document { get; }
            public XmlElement Element { get; }


            public XmlItem GetSingleItemOrNull(string xpath) {
                if (xpath == null) throw new ArgumentNullException("xpath");

                // The path is relative to Element; when the first match is not an element, such as
                // an attribute, the cast gives null and so does the method.
                var param = Element.SelectSingleNode(xpath) as XmlElement;
                if (param == null) return null;

                return new XmlItem(Document, param);
            }

            public IEnumerable<XmlItem> GetItems(string xpath) {
                if (xpath == null) throw new ArgumentNullException("xpath");

                // Wrappers are created lazily on each enumeration, and a path selecting
                // non-element nodes throws InvalidCastException when enumerated.
                return Element.SelectNodes(xpath)?.Cast<XmlElement>().Select(item => new XmlItem(Document, item)) ?? Enumerable.Empty<XmlItem>();
            }

            public XmlItem AddItem(string name) {
                var child = AddElement(name);
                return new XmlItem(Document, child);
            }

            public XmlItem GetOrAddItem(string name) {
                // name serves both as the lookup path and as the new element's name, so it should
                // be a plain element name; an existing first match is returned rather than a
                // second child added.
                return GetSingleItemOrNull(name) ?? AddItem(name);
            }

            public XmlParamContainer AddParamItem(string name) {
                var child = AddElement(name);
                return new XmlParamContainer(Document, child);
            }


            public bool HasAttribute(string name) {
                if (name == null) throw new ArgumentNullException("name");

                return Element.HasAttribute(name);
            }

            public string GetAttribute(string name, string defaultValue = null) {
                if (name == null) throw new ArgumentNullException("name");

                // A present attribute returns its value even if empty; a missing one returns
                // defaultValue, except that a default of empty string reads through GetAttribute,
                // which also gives an empty string. So a missing attribute with default null
                // yields null.
                return Element.HasAttribute(name) || defaultValue == string.Empty ? Element.GetAttribute(name) : defaultValue;
            }

            public TValue GetAttribute<TValue>(string name, Func<string, TValue> convert, TValue defaultValue = default(TValue)) {
                if (name == null) throw new ArgumentNullException("name");
                if (convert == null) throw new ArgumentNullException("convert");

                // Missing and empty attributes both give defaultValue; exceptions from convert
                // propagate.
                if (!Element.HasAttribute(name)) return defaultValue;

                var value = Element.GetAttribute(name);
                return !string.IsNullOrEmpty(value) ? convert(value) : defaultValue;
            }

            public int GetIntAttribute(string name, int defaultValue = default(int)) {
                // A non-empty, non-integer value throws FormatException from int.Parse rather than
                // returning the default.
                return GetAttribute(name, item => int.Parse(item, System.Globalization.CultureInfo.InvariantCulture), defaultValue);
            }

            /// <summary>
            /// The invariant culture means "1.5" parses as one and a half whatever the thread
            /// culture.
            /// </summary>
            public float GetFloatAttribute(string name, float defaultValue = default(float)) {
                return GetAttribute(name, item => float.Parse(item, System.Globalization.CultureInfo.InvariantCulture), defaultValue);
            }

            public XmlItem SetAttribute(string name, string value) {
                Element.SetAttribute(name, value);

                return this;
            }

            public XmlItem SetAttributeIfNotNull(string name, string value) {
                // Only null is skipped; an empty string still creates the attribute.
                if (value == null) return this;

                return SetAttribute(name, value);
            }

            /// <summary>
            /// Written with the invariant culture, so 1.5 becomes "1.5". An int argument binds to
            /// this overload rather than the object one, so 3 becomes "3".
            /// </summary>
            public XmlItem SetAttribute(string name, double value) {
                Element.SetAttribute(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                return this;
            }

            public XmlItem SetAttribute(string name, bool value) {
                Element.SetAttribute(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                return this;
            }

            public XmlItem SetAttribute(string name, object value) {
                // Null writes an empty attribute; other values use their own ToString, under the
                // current culture for types that format by culture.
                Element.SetAttribute(name, value?.ToString() ?? string.Empty);

                return this;
            }

            public TValue GetInnerValueOrDefault<TValue>(Func<string, TValue> converter, TValue defaultValue = default(TValue)) {
                if (converter == null) throw new ArgumentNullException("converter");

                // InnerText joins the text of all descendants; an empty result gives defaultValue
                // without calling converter.
                return !string.IsNullOrEmpty(Element.InnerText) ? converter(Element.InnerText) : defaultValue;
            }

            public string GetInnerValueOrDefault(string defaultValue = default(string)) {
                return !string.IsNullOrEmpty(Element.InnerText) ? Element.InnerText : defaultValue;
            }

            public XmlElement AddScript(string script) {
                if (script == null) throw new ArgumentNullException("script");

                var scriptChild = AddElement("SCRIPT");
                // Wrapping the script in CDATA keeps characters such as < and & unescaped in the
                // output.
                var scriptCdata = Document.CreateCDataSection(script);
                scriptChild.AppendChild(scriptCdata);

                return scriptChild;
            }

            /// <summary>
            /// New children are appended after any existing ones, so call order sets document
            /// order.
            /// </summary>
            protected XmlElement AddElement(string name) {
                if (name == null) throw new ArgumentNullException("name");

                var child = Document.CreateElement(name);
                Element.AppendChild(child);
                return child;
            }
        }

        /// <summary>
        /// XmlParamContainer
        /// </summary>
        public class XmlParamContainer : XmlItem {
            private const string ParamNode = "PARAM";

            public XmlParamContainer(XmlDocument document, XmlElement element) : base(document, element) { }

            public IEnumerable<XmlItem> Params {
                get {
                    // Only direct PARAM children are returned, each wrapped anew on every
                    // enumeration.
                    return Element.SelectNodes(ParamNode)?.Cast<XmlElement>().Select(item => new XmlItem(Document, item)) ?? Enumerable.Empty<XmlItem>();
                }
            }

            public string GetParam(string paramType, string defaultValue = null) {
                return GetParam(paramType, item => item, defaultValue);
            }

            public TValue GetParam<TValue>(string paramType, Func<string, TValue> convert, TValue defaultValue = default(TValue)) {
                if (paramType == null) throw new ArgumentNullException("paramType");
                if (convert == null) throw new ArgumentNullException("convert");

                // paramType is placed inside single quotes in the XPath, so a value containing a
                // single quote makes the expression invalid and the call throws. The first
                // matching PARAM wins.
                var item = Element.SelectSingleNode(string.Format("PARAM[@type='{0}']", paramType));

                // A present PARAM with empty text still passes "" to convert, unlike GetAttribute,
                // which falls back to the default; int.Parse as convert would throw there.
                return item != null ? convert(item.InnerText) : defaultValue;
            }

            public XmlElement AddParam(string type, object value) {
                if (type == null) throw new ArgumentNullException("type");

                var param = AddElement(ParamNode);

                param.SetAttribute("type", type);
                if (value != null) param.InnerText = value.ToString();

                return param;
            }

            public XmlElement AddParamIfNotNull(string type, object value) {
                if (value == null) return null;

                return AddParam(type, value);
            }

            public XmlElement AddParamIfNotWhiteSpace(string type, string value) {
                if (StringExtensions.IsNullOrWhiteSpace(value)) return null;

                return AddParam(type, value);
            }

            public XmlElement AddParam(string type, IEnumerable<string> values) {
                // Values are joined with commas, so ["a","b"] becomes "a,b" and an empty sequence
                // gives an empty PARAM.
                var valueString = string.Join(",", values.ToArray());
                return AddParam(type, valueString);
            }

            public XmlElement AddParam(string type) {
                // The cast selects the object overload; a bare null would match both that and the
                // IEnumerable<string> overload.
                return AddParam(type, (object)null);
            }
        }

        /// <summary>
        /// XmlMessageContainer
        /// </summary>
        public sealed class XmlMessageContainer : XmlItem {
            private const string MessageNode = "MESSAGE";

            public XmlMessageContainer(XmlDocument document, XmlElement element) : base(document, element) { }

            public IEnumerable<XmlMessage> Messages {
                get {
                    // Yields one XmlMessage per direct MESSAGE child, built anew on each
                    // enumeration.
                    return Element.SelectNodes(MessageNode).Cast<XmlElement>().Select(item => new XmlMessage(Document, item));
                }
            }

            public XmlMessage AddMessage(MessageTypes type) {
                var messageNode = AddElement(MessageNode);
                // The type attribute holds the enum member name, which GetMessage and
                // XmlMessage.Type read back.
                messageNode.SetAttribute("type", type.ToString());

                return new XmlMessage(Document, messageNode);
            }

            public XmlMessage GetMessage(MessageTypes type) {
                // Matches on the enum name and returns the first such MESSAGE, or null when none
                // exists.
                var messageNode = Element.SelectSingleNode(string.Format("{0}[@type='{1}']", MessageNode, type)) as XmlElement;

                return (messageNode != null) ? new XmlMessage(Document, messageNode) : null;
            }
        }

        /// <summary>
        /// XmlMessage node
        /// </summary>
        public sealed class XmlMessage : XmlParamContainer {
            public const string AttributeType = "type";

            public XmlMessage(XmlDocument document, XmlElement element) : base(document, element) { }

            public MessageTypes Type {
                // Enum.Parse is case-sensitive here; a missing type attribute reads as an empty
                // string and Parse throws ArgumentException.
                get { return (MessageTypes)Enum.Parse(typeof(MessageTypes), Element.GetAttribute(AttributeType)); }
            }
        }

        /// <summary>
        /// Internal
        /// </summary>
        private static class StringExtensions {
            /// <summary>
            /// Same result as string.IsNullOrWhiteSpace: null and empty strings both return true,
            /// the latter because the loop never runs.
            /// </summary>
            public static bool IsNullOrWhiteSpace(string value) {
                if (value == null) return true;

                for (int i = 0; i < value.Length; i++) {
                    if (!char.IsWhiteSpace(value[i])) return false;
                }

                return true;
            }
        }
    }
}
