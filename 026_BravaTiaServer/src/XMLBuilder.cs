/*
 * Each method builds one request message as an XML string rooted at ULM, with a MESSAGE element
 * whose type attribute comes from MessageTypes. Most methods also write a SESSION element holding
 * the session id. Every method creates its own XmlDocument and returns its OuterXml, so the only
 * shared state is the logger, and the methods can be called in any order or concurrently. Values
 * set through XmlDocument are escaped automatically. The two methods that splice caller XML build
 * the string by hand and escape only the session id. The config update request passes the same
 * document to helper methods, which ask domain objects for ready-made elements and append them
 * under ULM.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;

namespace BravaTia.Server
{
    public class XMLBuilder
    {
        /// <summary>
        /// Used only in BuildConfigUpdateRequest, to record failures in its import-only sections.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Produces a SESSION element followed by a MESSAGE of type GetConfig that always carries
        /// export_request="true".
        /// </summary>
        public static String BuildGetExportRequest(String sessionID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement session = doc.CreateElement("SESSION");
            // A null session id becomes an empty sessionId attribute rather than leaving it out,
            // so the SESSION element is always present.
            if (sessionID != null)
                session.SetAttribute("sessionId", sessionID);
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetConfig.ToString());
            message.SetAttribute("export_request", "true");
            root.AppendChild(message);
            return doc.OuterXml;
        }

        /// <summary>
        /// Same layout as the export request, but the type is GetConfigEx and the flag comes from
        /// the exportRequest argument.
        /// </summary>
        public static String BuildGetConfigRequest(Boolean exportRequest, String sessionID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement session = doc.CreateElement("SESSION");
            if (sessionID != null)
                session.SetAttribute("sessionId", sessionID);
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetConfigEx.ToString());
            // Written as the lowercase literals "true" or "false" instead of bool.ToString(),
            // which would give "True" or "False".
            if (exportRequest)
                message.SetAttribute("export_request", "true");
            else
                message.SetAttribute("export_request", "false");
            root.AppendChild(message);
            return doc.OuterXml;
        }

        /// <summary>
        /// The children under ULM come in this order: MESSAGE, SESSION, CHANGED, one SERVERCONFIG
        /// per server, one CONFIG per config entry, then the LDAP domains, and, on import only,
        /// monitored processes, don't-save entries and unreported entries. configList must not be
        /// null because it is enumerated without a check; every other list may be null.
        /// </summary>
        public static String BuildConfigUpdateRequest(bool adDomainChanged, String userSessionID, IList<LicenseServerConfiguration> configServerList,
            List<LicenseServerConfiguration> deletedServers,
                                                      Dictionary<string, Config> configList, 
                                                      IList<ConfigDontSave> configDontSaveList, 
                                                      IList<ConfigUnreported> configUnreportedList, IList<LdapDomain> configAdDomains, IList<MonitoredProcess> monitoredProcess, bool isImport)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.DocumentElement;

            root = doc.CreateElement("ULM");
            doc.AppendChild(root);

            XmlElement message = doc.CreateElement("MESSAGE");
            // isImport picks ImportConfig over SaveConfig, and it also decides whether the three
            // optional sections near the end are written.
            if (isImport)
                message.SetAttribute("type", MessageTypes.ImportConfig.ToString());
            else
                message.SetAttribute("type", MessageTypes.SaveConfig.ToString());
            root.AppendChild(message);

            XmlElement session = doc.CreateElement("SESSION");
            // Unlike the get-config builders, this one trims the session id before writing it.
            if (userSessionID != null)
                session.SetAttribute("sessionId", userSessionID.Trim());
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);

            // unreported and donotsave are always "false"; addomain uses bool.ToString() and so
            // reads "True" or "False".
            XmlElement changed = doc.CreateElement("CHANGED");
            changed.SetAttribute("unreported", "false");
            changed.SetAttribute("donotsave", "false");
            changed.SetAttribute("addomain", adDomainChanged.ToString());
            root.AppendChild(changed);

            // Deleted servers are added to the server list, so they are written as ordinary
            // SERVERCONFIG elements. When no server list was passed, a new one is created first so
            // the deleted servers are still sent.
            if (deletedServers != null && deletedServers.Count > 0)
            {
                if (configServerList == null)
                    configServerList = new List<LicenseServerConfiguration>();

                configServerList.AddRange(deletedServers);
            }

            if (configServerList != null)
            {
                foreach (var licenseServer in configServerList)
                {
                    XmlElement server = doc.CreateElement("SERVERCONFIG");
                    server.SetAttribute("id", licenseServer.ID.ToString());
                    server.SetAttribute("description", licenseServer.Description);
                    server.SetAttribute("timezone", licenseServer.TimeZone);
                    server.SetAttribute("enabled", licenseServer.Enabled.ToString());
                    server.SetAttribute("sampleRate", licenseServer.SampleRate.ToString());
                    server.SetAttribute("is_triad", licenseServer.IsTriad.ToString());
                    server.SetAttribute("licensemanager", licenseServer.LicenseManagerType.ToString());
                    server.SetAttribute("has_license_file", licenseServer.HasLicenseFile.ToString());
                    server.SetAttribute("server_side_sampling", licenseServer.ServerSideSampling.ToString());
                    // Each of these three flags is compared with the character '1': an equal value
                    // is written as "1" and any other value as "0".
                    server.SetAttribute("show_allocations", licenseServer.ShowAllocations == '1' ? "1" : "0");
                    server.SetAttribute("related_servers_exist", licenseServer.RelatedServersExist == '1' ? "1" : "0");
                    server.SetAttribute("is_token_enabled", licenseServer.IsTokenEnabled == '1' ? "1" : "0");
                    // cluster_name and vendor_name are left out entirely when null or empty,
                    // rather than written as empty attributes.
                    if (!String.IsNullOrEmpty(licenseServer.ClusterName))
                    {
                        server.SetAttribute("cluster_name", licenseServer.ClusterName.ToString());
                    }
                    if (!String.IsNullOrEmpty(licenseServer.VendorName))
                    {
                        server.SetAttribute("vendor_name", licenseServer.VendorName.ToString());
                    }

                    // config_request_id is written only when ConfigurationRequestID has a value.
                    if (licenseServer.ConfigurationRequestID.HasValue)
                    {
                        server.SetAttribute("config_request_id", licenseServer.ConfigurationRequestID.Value.ToString());
                    }

                    // Each host becomes a HOST child of its SERVERCONFIG. Because hostname is
                    // trimmed, a host with a null Hostname throws and aborts the whole build.
                    if (licenseServer.LMHosts != null)
                    {
                        foreach (var host in licenseServer.LMHosts)
                        {
                            XmlElement lmHost = doc.CreateElement("HOST");
                            lmHost.SetAttribute("id", host.ID.ToString());
                            lmHost.SetAttribute("hostname", host.Hostname.Trim());
                            lmHost.SetAttribute("port", host.Port.ToString());
                            // The LoginPassword attribute is written only for these six license
                            // manager types, matched by their ToString text, and only when the
                            // password is non-null. Hosts of every other type never carry it.
                            if (licenseServer.LicenseManagerType.ToString() == "DSLS" || licenseServer.LicenseManagerType.ToString() == "Altium" || licenseServer.LicenseManagerType.ToString() == "ArcGIS Online" ||licenseServer.LicenseManagerType.ToString() == "AutodeskCloud" || licenseServer.LicenseManagerType.ToString() == "AdobeCloud" || licenseServer.LicenseManagerType.ToString() == "Office365Cloud")
                            {
                              if (host.LoginPassword != null)
                              {
                                lmHost.SetAttribute("LoginPassword", host.LoginPassword.ToString());
                              }
                            }                            
                            server.AppendChild(lmHost);
                        }
                    }
                    root.AppendChild(server);

                }
            }

            // Every field is trimmed, so a null ConfigName, ConfigType or ConfigVal throws a
            // NullReferenceException and no XML is returned.
            foreach (Config config in configList.Values)
            {
                XmlElement configElem = doc.CreateElement("CONFIG");
                configElem.SetAttribute("id", config.ID.ToString().Trim());
                configElem.SetAttribute("name", config.ConfigName.Trim());
                configElem.SetAttribute("type", config.ConfigType.Trim());
                configElem.SetAttribute("value", config.ConfigVal.Trim());
                configElem.SetAttribute("category", config.ConfigCategory.ToString().Trim());
                root.AppendChild(configElem);

            }

            // LDAP domains are written for both save and import, whereas the three sections below
            // are import-only.
            if (configAdDomains != null)
            {
                BuildLdapDomainUpdateNode(configAdDomains, doc, root);
            }

            // Each import-only section has its own try/catch. On failure the error is logged and
            // the message is still returned. Elements appended before the exception stay in the
            // document, so that section may be partial.
            if (isImport && monitoredProcess != null && monitoredProcess.Count > 0)
            {
                try
                {
                    BuildMonitoredProcessNode(monitoredProcess, doc, root);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to build Monitored Process Node", ex);
                }
            }

            if (isImport && configDontSaveList != null && configDontSaveList.Count > 0)
            {

                try
                {
                    BuildDontSaveNode(configDontSaveList, doc, root);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to build DontSave Node", ex);
                }
            }


            if (isImport && configUnreportedList != null && configUnreportedList.Count > 0)
            {
                try
                {
                    BuildUnreportedNode(configUnreportedList, doc, root);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to build Unreported Node", ex);
                }
            }




            return doc.OuterXml;
        }

        /// <summary>
        /// Each helper asks its entries for elements created against the same doc, since
        /// XmlDocument only accepts children created by that document. Each element is appended
        /// directly under ULM, in list order.
        /// </summary>
        private static void BuildUnreportedNode(IList<ConfigUnreported> configUnreportedList, XmlDocument doc, XmlElement root)
        {
            foreach(ConfigUnreported cuf in configUnreportedList)
            {
                XmlElement UF = cuf.GetXmlElement(doc);
                root.AppendChild(UF);
            }
        }

        private static void BuildDontSaveNode(IList<ConfigDontSave> configDontSaveList, XmlDocument doc, XmlElement root)
        {
            foreach(ConfigDontSave configDontSave in configDontSaveList)
            {
                XmlElement DS = configDontSave.GetXmlElement(doc);
                root.AppendChild(DS);
            }
            
        }

        private static void BuildMonitoredProcessNode(IList<MonitoredProcess> monitoredProcesses, XmlDocument doc, XmlElement root)
        {
            foreach (MonitoredProcess mP in monitoredProcesses)
            {
                XmlElement MP = mP.GetXmlElement(doc);
                root.AppendChild(MP);
            }

        }


        /// <summary>
        /// Domains whose User is null, empty or whitespace are skipped. The rest are built with
        /// GetXmlElement(doc, true), whereas the preview request passes false.
        /// </summary>
        private static void BuildLdapDomainUpdateNode(IList<LdapDomain> configAdDomains, XmlDocument doc, XmlElement root)
        {
            foreach (LdapDomain ldapDomain in configAdDomains)
            {
                if (ldapDomain.User != null && ldapDomain.User.Trim() != "")
                {
                    XmlElement LdapDom = ldapDomain.GetXmlElement(doc, true);
                    root.AppendChild(LdapDom);
                }
            }
        }

        /// <summary>
        /// Builds a UserLogin message in this order: MESSAGE, TwoPhaseAuthentication,
        /// WebAuthentication, NAME, an optional AUTHENTICATIONID, then PWD. userName must be
        /// non-null. userPassword may be null only in two-phase mode, because it is trimmed only
        /// when PWD is written.
        /// </summary>
        public static String BuildUserAuthenticationRequest(String userName, String userPassword, bool TwoPhaseAuthentication, String authenticationID = null)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.UserLogin.ToString());
            root.AppendChild(message);

            XmlElement twoPhaseLogon = doc.CreateElement("TwoPhaseAuthentication");
            // The text is "True" or "False". It contains no markup, so setting it through InnerXml
            // gives plain element text.
            twoPhaseLogon.InnerXml = TwoPhaseAuthentication.ToString();
            root.AppendChild(twoPhaseLogon);

            XmlElement webAuthenticationLogon = doc.CreateElement("WebAuthentication");
            // WebAuthentication is always "False" in this request.
            webAuthenticationLogon.InnerXml = false.ToString();
            root.AppendChild(webAuthenticationLogon);

            XmlElement user = doc.CreateElement("NAME");
            user.InnerText = userName.Trim();
            root.AppendChild(user);
            // AUTHENTICATIONID is added only when the id has some non-whitespace text, and it is
            // sent trimmed.
            if (!string.IsNullOrWhiteSpace(authenticationID))
            {
                XmlElement authID = doc.CreateElement("AUTHENTICATIONID");
                authID.InnerText = authenticationID.Trim();
                root.AppendChild(authID);
            }

            if (!TwoPhaseAuthentication)
            {
                XmlNode pass = doc.CreateElement("PWD");
                // The password goes into a CDATA section, so characters such as < and & need no
                // escaping. It is trimmed first, so leading or trailing spaces are not sent.
                XmlCDataSection cdata = doc.CreateCDataSection(userPassword.Trim());
                pass.AppendChild(cdata);
                root.AppendChild(pass);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds a LoginSettings message. The prior session id is sent as the text of an
        /// OLDSESSION element rather than as a SESSION attribute, and null becomes empty text.
        /// </summary>
        public static String BuildGetLoginFormSettingsRequest(String sessionID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.LoginSettings.ToString());
            root.AppendChild(message);
            XmlElement session = doc.CreateElement("OLDSESSION");
            if (sessionID != null)
                session.InnerText = sessionID.Trim();
            else
                session.InnerText = "";
            root.AppendChild(session);
            return doc.OuterXml;
        }

        public static String BuildUpdateProductsFeatures(String url, String sessionid, String action)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);

            XmlElement message = doc.CreateElement("MESSAGE");

            // action chooses the message type: "products_features" gives UpdateProductsFeatures,
            // "features_packages" gives UpdateFeaturesPackages, and any other value gives
            // PopulateProductsFeatures. A null action throws, because Equals is called on it.
            if (action.Equals("products_features"))
            {
                message.SetAttribute("type", MessageTypes.UpdateProductsFeatures.ToString());
            }
            else if (action.Equals("features_packages"))
            {
                message.SetAttribute("type", MessageTypes.UpdateFeaturesPackages.ToString());
            }
            else
            {
                message.SetAttribute("type", MessageTypes.PopulateProductsFeatures.ToString());
            }
            root.AppendChild(message);

            XmlElement urlNode = doc.CreateElement("URL");
            // url must be non-null because it is trimmed; it is sent as element text after
            // MESSAGE.
            urlNode.InnerText = url.Trim();
            root.AppendChild(urlNode);

            XmlElement session = doc.CreateElement("SESSION");
            if (sessionid != null)
                session.SetAttribute("sessionId", sessionid.Trim());
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);

            return doc.OuterXml;
        }

        /// <summary>
        /// Built by string concatenation with the literal type "UpdateProductsFeatures2". sessionid
        /// is trimmed and escaped with SecurityElement.Escape, so &amp; becomes &amp;amp;. xml is
        /// inserted verbatim between SESSION and &lt;/ULM&gt;, so it must be a well-formed
        /// fragment. A null sessionid throws.
        /// </summary>
        public static String BuildUpdateProductsFeatures2(String xml, String sessionid)
        {
            StringBuilder sb = new StringBuilder("<ULM><MESSAGE type=\"UpdateProductsFeatures2\" />");
            sb.Append("<SESSION sessionId=\"" + SecurityElement.Escape(sessionid.Trim()) + "\"/>");
            sb.Append(xml);
            sb.Append("</ULM>");
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Same construction as UpdateProductsFeatures2, but with the literal type
        /// "UpdateFeaturesPackages"; the same rules apply to xml and sessionid.
        /// </summary>
        public static String BuildUpdateFeaturesPackages(String xml, String sessionid)
        {
            StringBuilder sb = new StringBuilder("<ULM><MESSAGE type=\"UpdateFeaturesPackages\" />");
            sb.Append("<SESSION sessionId=\"" + SecurityElement.Escape(sessionid.Trim()) + "\"/>");
            sb.Append(xml);
            sb.Append("</ULM>");
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Builds a SetAdmin message: SESSION with the id written untrimmed, then MESSAGE, a
        /// trimmed NAME, and the trimmed password in a CDATA PWD element. adminName and adminPWD
        /// must both be non-null.
        /// </summary>
        public static String BuildSetAdminRequest(String adminName, String adminPWD, String sessionid)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);

            XmlElement session = doc.CreateElement("SESSION");
            if (sessionid != null)
                session.SetAttribute("sessionId", sessionid);
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);

            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.SetAdmin.ToString());
            root.AppendChild(message);


            XmlElement user = doc.CreateElement("NAME");
            user.InnerText = adminName.Trim();
            root.AppendChild(user);

            XmlNode pass = doc.CreateElement("PWD");
            XmlCDataSection cdata = doc.CreateCDataSection(adminPWD.Trim());
            pass.AppendChild(cdata);
            root.AppendChild(pass);


            return doc.OuterXml;
        }

        /// <summary>
        /// Builds an LdapPreviewRequest. The sync definition element is nested inside the domain
        /// element, which is appended after SESSION and MESSAGE. Both elements come from
        /// GetXmlElement on this doc, so they can be appended here.
        /// </summary>
        internal static string BuildLdapGetPreviewRequest(LdapDomain domain, LdapSyncDefinition sync, string sessionId)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);

            XmlElement session = doc.CreateElement("SESSION");
            if (sessionId != null)
                session.SetAttribute("sessionId", sessionId);
            else
                session.SetAttribute("sessionId", "");
            root.AppendChild(session);

            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.LdapPreviewRequest.ToString()); 
            root.AppendChild(message);

            var xmlDomain = domain.GetXmlElement(doc, false);

            var xmlSync = sync.GetXmlElement(doc);
            xmlDomain.AppendChild(xmlSync);
            root.AppendChild(xmlDomain);
            return doc.OuterXml;
        }
    }
}
