/*
 * Base for license entries read from a license file. It stores the name, version, vendor, value,
 * expiry date and issue date that feature lines and vendor-defined lines have in common, and
 * exposes them for data-contract and XML serialization. The DateTime properties carry the
 * data-contract form. The matching string properties carry the XML form: they read and write the
 * same backing fields as yyyy-MM-dd text or as the permanent marker. Subclasses split a raw line
 * into name-value pairs with GetAttributesCollection and fill the protected fields they share with
 * this class.
 */
using log4net;
using BravaTia.LicenseManager.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BravaTia.LicenseManager.Shared.Domain
{

    /// <summary>
    /// Represents a single Feature within <b>LicenseFile</b> with it's corresponding parameters
    /// </summary>
    [DataContract]
    public abstract class BaseLicenseClass
    {
        #region fields

        protected ILog _logger;
        protected string _name;
        protected string _version;
        protected string _value;
        protected string _vendorName;
        protected DateTime _expirationDate;
        protected string _encryptionKey;
        protected DateTime _dateIssued;

        #endregion

        protected BaseLicenseClass()
        {
            // GetType() gives the concrete subclass, so log entries are named after the derived
            // type rather than after this base class.
            _logger = LogManager.GetLogger(GetType());
        }

        #region properties

        [DataMember]
        [XmlAttribute("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        [XmlAttribute("version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        [DataMember]
        [XmlAttribute("value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [DataMember]
        [XmlAttribute("vendor")]
        public string VendorName
        {
            get { return _vendorName; }
            set { _vendorName = value; }
        }

        [DataMember]
        [XmlIgnore]
        public DateTime ExpirationDate
        {
            get
            {
                return _expirationDate;
            }
            set
            {
                _expirationDate = value;
            }
        }

        /// <summary>
        /// XML form of the expiry date: DateTime.MaxValue is written as the permanent marker and
        /// any other date as yyyy-MM-dd, and reading reverses this, so a permanent expiry
        /// round-trips exactly while any time of day is dropped.
        /// </summary>
        [XmlAttribute("expiration")]
        public string ExpirationDateStr
        {
            get
            {
                return this._expirationDate == DateTime.MaxValue ? Consts.PERMANENT_DESCRIPTION : this._expirationDate.ToString("yyyy-MM-dd");
            }
            set
            {
                if (value == Consts.PERMANENT_DESCRIPTION)
                {
                    this._expirationDate = DateTime.MaxValue;
                }
                else
                {
                    // Any text other than the marker must parse as a date; text that cannot be
                    // parsed makes DateTime.Parse throw, so deserialization of that entry fails.
                    this._expirationDate = DateTime.Parse(value);
                }
            }
        }

        /// <summary>
        /// Both attributes exclude this key from both serializers, so it has to be set in code
        /// after an entry is read.
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        public string EncryptionKey
        {
            get
            {
                return _encryptionKey;
            }
            set
            {
                _encryptionKey = value;
            }
        }

        [DataMember]
        [XmlIgnore]
        public DateTime IssuingDate
        {
            get
            {
                return _dateIssued;
            }
            set
            {
                _dateIssued = value;
            }
        }

        /// <summary>
        /// Same scheme as ExpirationDateStr, applied to the issue date; a non-marker value is
        /// parsed with the invariant culture.
        /// </summary>
        [XmlAttribute("issued")]
        public string IssuingDateStr
        {
            get
            {
                return this._dateIssued == DateTime.MaxValue ? Consts.PERMANENT_DESCRIPTION : this._dateIssued.ToString("yyyy-MM-dd");
            }
            set
            {
                if (value == Consts.PERMANENT_DESCRIPTION)
                {
                    this._dateIssued = DateTime.MaxValue;
                }
                else
                {
                    this._dateIssued = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None); ;
                }
            }
        }

        #endregion



        /// <summary>
        /// Separates attributes to collection from the license file.
        /// <example>
        /// <list type="bullet">
        /// <item>Available syntax:
        /// <list type="bullet">
        /// <item>KEYWORD name="value"</item>
        /// <item>KEYWORD name =value</item>
        /// </list>
        /// </item>
        /// </list>
        /// </example>
        /// </summary>
        /// <param name="line">Single line from the license file</param>
        /// <param name="keyword">Keyword in the the current line</param>
        /// <returns>Name-value collection. Name is the attribut name and Value is the attribute value</returns>
        protected NameValueCollection GetAttributesCollection(string line, LicenseKeywords keyword)
        {
            // Stays null unless at least one name=value pair is found, so callers get null rather
            // than an empty collection for a line without attributes.
            NameValueCollection coll = null;

            // Searches without regard to case for the first occurrence of the keyword, and treats
            // everything after it as attribute text.
            int keyIndex = line.ToLower().IndexOf(keyword.ToString().ToLower());
            string attributesText = line.Substring(keyIndex + keyword.ToString().Length);

            // Quoted pairs are collected first and then cut out of the text, so spaces or equals
            // signs inside quotes cannot be split by the unquoted pattern below. Example: for
            // FEATURE name="My Tool" version=1.0 this finds name="My Tool" and leaves "
            // version=1.0".
            List<string> keyValueList = Regex.Matches(attributesText, "[^\\s]+\\s*=\\s*\\\"[^\\\"]*\\\"").OfType<Match>().Select(item => item.Value).ToList();
            if (keyValueList != null && keyValueList.Count > 0)
            {
                foreach (string keyValue in keyValueList)
                {
                    attributesText = attributesText.Replace(keyValue, "");
                }
            }

            // Unquoted pairs, such as version=1.0 in the example, are added after all quoted
            // pairs, so the list runs quoted pairs first rather than in line order.
            keyValueList.AddRange(Regex.Matches(attributesText, "[^\\s]+\\s*=\\s*[^\\s]+").OfType<Match>().Select(item => item.Value).ToList());

            if (keyValueList != null && keyValueList.Count > 0)
            {
                coll = new NameValueCollection();
                foreach (string keyValue in keyValueList)
                {
                    // Splits on the first equals sign only, so a value may itself contain equals
                    // signs.
                    int assignIndex = keyValue.IndexOf("=");
                    if (assignIndex != -1)
                    {
                        string name = keyValue.Substring(0, assignIndex).Trim();
                        string value = keyValue.Substring(assignIndex + 1).Trim();

                        // Removes one leading quote and every trailing quote; in the example this
                        // yields name -> My Tool and version -> 1.0.
                        if (value.StartsWith("\"")) value = value.Substring(1);
                        if (value.EndsWith("\"")) value = value.TrimEnd('"');

                        // NameValueCollection.Add keeps duplicate names under one key, and Get
                        // then returns their values joined by commas.
                        coll.Add(name, value);
                    }
                }
            }

            return coll;
        }
    }
}
