/*
 * Holds one named entry and can write it as an UNREPORTEDCONFIG XML element.
 */
using System;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    public class ConfigUnreported
    {
        protected Int32? _id;
        protected String _name;

        public virtual Int32? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The element is created by doc but not appended. An ID with no value gives an empty id
        /// attribute, and Name must be non-null.
        /// </summary>
        internal XmlElement GetXmlElement(XmlDocument doc)
        {
            var xmlElement = doc.CreateElement("UNREPORTEDCONFIG");
            xmlElement.SetAttribute("id", ID.ToString().Trim());
            xmlElement.SetAttribute("name", Name.ToString().Trim());
            return xmlElement;
        }
    }
}
