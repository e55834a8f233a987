/*
 * Loads an XML agent manifest from a path or URL once, at construction, and looks up the version
 * attribute of the agent entry that names a given MSI file. A failed download or parse is logged
 * and leaves the document null. Every later lookup then returns an empty string.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace BravaTia.Server.Utils
{
    public class AgentManifestReader
    {
        private XmlDocument _xmlDoc;
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(AgentManifestReader));

        public AgentManifestReader(String manifestPath)
        {
            // The manifest is fetched once here; later calls to GetVersion only query this cached
            // document.
            _xmlDoc = ReadRemoteXml(manifestPath);
        }

        private XmlDocument ReadRemoteXml(String xmlPath)
        {
            XmlDocument xmlDoc = null;
            try
            {
                WebRequest wrRemoteFile = WebRequest.Create(xmlPath);
                // The timeout is in milliseconds, so a request waits at most 10 seconds before the
                // catch block logs it.
                wrRemoteFile.Timeout = 10000;
                WebResponse responDoc = wrRemoteFile.GetResponse();
                // A response that reports zero length, or no length at all (ContentLength is -1),
                // is not parsed, and null is returned.
                if (responDoc.ContentLength > 0)
                {
                    Stream objReader = responDoc.GetResponseStream();
                    xmlDoc = new XmlDocument();
                    xmlDoc.Load(objReader);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Can not read agent manifest file from {xmlPath}", ex);
            }

            return xmlDoc;
        }

        public String GetVersion(String msiFileName)
        {
            string version = "";
            try
            {
                if (_xmlDoc != null)
                {
                    // This matches any agent element directly under an ulm element, anywhere in
                    // the document, whose msi attribute equals the name exactly; if several match,
                    // the first one is used.
                    XmlNode agent = _xmlDoc.SelectSingleNode("//ulm/agent[@msi='" + msiFileName + "']");

                    if (agent != null)
                    {
                        if (agent.Attributes["version"] != null)
                        {
                            version = agent.Attributes["version"].Value;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Error analyzing manifest xml", exc);
            }

            // The result is an empty string when there is no document, no matching agent, no
            // version attribute, or the query throws.
            return version;
        }
    }
}
