/*
 * Holds one directory path and can write it as a DONOTSAVECONFIG XML element.
 */
using System;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    public class ConfigDontSave
    {
        protected Int32? _id;
        protected String _dirPath;

        public virtual Int32? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual String DirPath
        {
            get { return _dirPath; }
            set { _dirPath = value; }
        }        

        /// <summary>
        /// The element is created by doc but not appended, so the caller attaches it. An ID with no
        /// value gives an empty id attribute, and DirPath must be non-null.
        /// </summary>
        internal XmlElement GetXmlElement(XmlDocument doc)
        {
            var element = doc.CreateElement("DONOTSAVECONFIG");
            element.SetAttribute("id", ID.ToString().Trim());
            element.SetAttribute("dirPath", DirPath.ToString().Trim());
            return element;
        }
    }
}
