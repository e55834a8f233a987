/*
 * Parses a features XML string into a list holding one Feature per element whose local name is
 * "feature", in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BravaTia.LicenseManager.Plugin;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class Features
    {
        public List<Feature> FeaturesList { get; private set; }

        /// <summary>
        /// A successful parse replaces FeaturesList with a new list, and a document with no feature
        /// elements gives an empty list. Unparseable XML is logged and leaves FeaturesList as
        /// before, which is null on a new instance.
        /// </summary>
        public void Parse(string xml)
        {
            try
            {
                // Descendants excludes the root itself, so a root element named "feature" is not
                // counted.
                var doc = XElement.Parse(xml);
                var featureElements = doc.Descendants().Where(d => d.Name.LocalName == "feature");

                if (featureElements != null)
                {
                    FeaturesList = new List<Feature>();
                    foreach(var fElem in featureElements)
                    {
                        FeaturesList.Add(new Feature().Parse(fElem));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing features xml:" + Environment.NewLine + xml, ex);
            }
        }
    }
}
