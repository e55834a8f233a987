/*
 * Turns server records (workstations, warnings, license-server statistics, licenses, servers,
 * vendors, alerts and project usage) into XML strings for response messages. Each builder creates
 * its own XmlDocument with a ULM root and a MESSAGE element whose type attribute names the
 * response. It adds child elements built from its inputs and returns OuterXml.
 * BuildServersStatistics2Message carries most of the logic: it derives a status colour and tooltip
 * for each license server, and per-host button flags from status, permission and customer
 * configuration. Some builders format times through ConvertDateTimeFromUTCToSystemTimeZone with
 * the caller's RequestHeader, and others emit numeric dates from Shared.Tools.Date2Num.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using Tools = BravaTia.Shared.Tools;
using LicenseManagerStatus = BravaTia.Shared.Public.Enums.LicenseManagerStatus;
using BravaTia.Shared;
using BravaTia.LicenseManager.Plugin;
using System.Data.SqlTypes;
using BravaTia.Shared.Public;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Lists agents with their computer and user under a WORKSTATIONS element that sits beside
        /// MESSAGE under the ULM root, not inside it. Each entry reads agentUser.Computer and
        /// agentUser.User directly, so every item needs both set.
        /// </summary>
        public static string BuildManagedWorkstationsMessage(ICollection<ActiveAgentUser> responses)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetWorkstationList2Response.ToString());
            root.AppendChild(message);

            XmlElement workstations = doc.CreateElement("WORKSTATIONS");
            foreach (ActiveAgentUser agentUser in responses)
            {
                Computer computer = agentUser.Computer;
                UserHeader user = agentUser.User;
                XmlElement workstationElement = doc.CreateElement("WORKSTATION");
                workstationElement.SetAttribute("Hostname", computer.Hostname);
                workstationElement.SetAttribute("IP", computer.IP);
                // The heartbeat is moved to UTC before Shared.Tools.Date2Num turns it into a
                // number. Math.Ceiling rounds that number up to a whole value, so the attribute
                // text has no fractional part.
                workstationElement.SetAttribute("LastHeartbit", Convert.ToString(Math.Ceiling(Shared.Tools.Date2Num(agentUser.LastHeartbit.ToUniversalTime(), true))));
                workstationElement.SetAttribute("UserName", user.UserName);
                workstationElement.SetAttribute("AgentVersion", agentUser.AgentVersion);
                workstations.AppendChild(workstationElement);
            }
            // WORKSTATIONS is attached after the loop has filled it, so it follows MESSAGE as the
            // second child of ULM.
            root.AppendChild(workstations);

            return doc.OuterXml;
        }

        /// <summary>
        /// A simpler workstation list that carries only each computer's host name, in a name
        /// attribute.
        /// </summary>
        public static string BuildWorkstationListMessage(ICollection<Computer> responses)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetWorkstationListResponse.ToString());
            root.AppendChild(message);

            XmlElement workstations = doc.CreateElement("WORKSTATIONS");
            // Attaching WORKSTATIONS before filling it works because the element is held by
            // reference, so children appended in the loop still appear in OuterXml. An empty
            // collection yields an empty WORKSTATIONS element.
            root.AppendChild(workstations);
            foreach (Computer computer in responses)
            {
                XmlElement workstationElement = doc.CreateElement("WORKSTATION");
                workstationElement.SetAttribute("name", computer.Hostname);
                workstations.AppendChild(workstationElement);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Writes one WARNING per SystemWarning with its text in the name attribute. WARNINGS is a
        /// sibling of MESSAGE.
        /// </summary>
        public static string BuildWarningListMessage(List<SystemWarning> responses)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetWarningListResponse.ToString());
            root.AppendChild(message);

            XmlElement warnings = doc.CreateElement("WARNINGS");
            root.AppendChild(warnings);
            foreach (SystemWarning warn in responses)
            {
                XmlElement w = doc.CreateElement("WARNING");
                w.SetAttribute("name", warn.WarningText);
                warnings.AppendChild(w);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds one SERVER element per statistics row, each placed directly under ULM. Each
        /// carries a status colour, a tooltip, counts and usage, time stamps and permission flags,
        /// plus HOST children for managed servers. display supplies the time zone and output
        /// format, and custName selects the customer configuration read for file fetching.
        /// </summary>
        public static string BuildServersStatistics2Message(IList<LicenseServerStatistics> responses, Shared.VO.RequestHeader display, string custName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetServersStatistics2Response.ToString());
            root.AppendChild(message);

            foreach (LicenseServerStatistics row in responses)
            {
                // The colour defaults to green, and any ServerStatus not matched in the switch
                // below keeps it.
                string licServerStatus = "green";
                string tooltipStatusDesc = "";

                // Precedence: an initializing handler wins, then a dirty configuration (flag char
                // '1') gives orange, and only otherwise is ServerStatus consulted. In the first
                // two cases tooltipStatusDesc stays empty.
                if (row.LMHandlerState == LMHandlerState.Initializing.ToString())
                {
                    licServerStatus = "initializing";
                }
                else if (row.ConfigurationIsDirty == '1')
                {
                    licServerStatus = "orange";
                }
                else
                {
                    switch (row.ServerStatus)
                    {
                        // These four failure states show red, and the check below passes their raw
                        // status description through as the tooltip.
                        case LicenseManagerStatus.CallToServerFailed:
                        case LicenseManagerStatus.InvalidOperation:
                        case LicenseManagerStatus.FailedToReadFile:
                        case LicenseManagerStatus.KilledByBravaTia:
                            licServerStatus = "red";
                            break;
                        case LicenseManagerStatus.TokenServerHasPendingDataToProcess:
                            // Pending token data turns the row blue only when there are pending
                            // product families or unassigned features. With neither flag the row
                            // stays green and the tooltip stays empty.
                            licServerStatus = (row.ExistTokenPendingProductFamilies || row.ExistTokenPendingUnassignedFeatures) ? "blue" : "green";
                            break;
                        case LicenseManagerStatus.ServerInMaintenanceState:
                            licServerStatus = "yellow";
                            break;
                    }

                    if (row.ServerStatus == LicenseManagerStatus.InvalidOperation ||
                        row.ServerStatus == LicenseManagerStatus.CallToServerFailed ||
                        row.ServerStatus == LicenseManagerStatus.FailedToReadFile ||
                        row.ServerStatus == LicenseManagerStatus.KilledByBravaTia)
                    {
                        tooltipStatusDesc = row.ServerStatusDesc;
                    }
                    else if (row.ServerStatus == LicenseManagerStatus.ServerInMaintenanceState)
                    {
                        // The vendors-down description constant is replaced by a readable
                        // instruction. Any other maintenance description is shown as it is.
                        if (row.ServerStatusDesc == BravaTia.LicenseManager.Plugin.Common.VendorDetails.STATUS_DESCRIPTION_SOME_VENDORS_DOWN)
                        {
                            tooltipStatusDesc = "Please check your vendors configuration on your license manager, as we have detected an issue with one of the vendors.";
                        }
                        else
                        {
                            tooltipStatusDesc = row.ServerStatusDesc;
                        }
                    }
                    else if (row.ServerStatus == LicenseManagerStatus.TokenServerHasPendingDataToProcess)
                    {
                        // Product families take priority, so when both flags are set the tooltip
                        // mentions only the new product family.
                        if (row.ExistTokenPendingProductFamilies)
                        {
                            tooltipStatusDesc = "A new product family was added to the Token server.";
                        }
                        else if (row.ExistTokenPendingUnassignedFeatures)
                        {
                            tooltipStatusDesc = "The token server has unassigned pending features.";
                        }
                    }
                }

                // Runs after the status logic, so it overrides every colour set above, including
                // red and initializing. When all hosts report the LmUptime marker NO BROKER, the
                // row turns yellow with a waiting tooltip. A host list for which IsNullOrEmpty is
                // true skips this check.
                if (row.Hosts.IsNullOrEmpty() == false)
                {
                    if (row.Hosts.All(h => h.LmUptime == "NO BROKER"))
                    {
                        licServerStatus = "yellow";
                        tooltipStatusDesc = "Waiting for data from Broker";
                    }
                }

                // Formatted once per row and reused by updated_on. It is empty when the row has no
                // status date.
                string strServerStatusDate = row.ServerStatusDateUTC.HasValue ? ConvertDateTimeFromUTCToSystemTimeZone(row.ServerStatusDateUTC.Value, display) : "";
                XmlElement server = doc.CreateElement("SERVER");
                server.SetAttribute("id", row.ServerID.ToString());
                server.SetAttribute("type", row.ServerLM);
                server.SetAttribute("name", row.ServerDescription);

                server.SetAttribute("used", row.TotalUsed.ToString());
                server.SetAttribute("borrowed", row.TotalBorrowed.ToString());
                                
                // Passes true when the requested output format is csv, so the row can pick a
                // representation for that format.
                server.SetAttribute("quantity", row.GetRepresentableQuantity(display.XslFormat == "csv"));
                // Unlimited servers always show 0.00%. Otherwise the "0.00%" format multiplies by
                // 100 using invariant culture, so 0.4567 becomes "45.67%" with a dot as the
                // decimal separator whatever the server locale.
                server.SetAttribute("usage_percent", (row.IsUnlimited ? "0.00%" : row.UsagePercent.ToString("0.00%", System.Globalization.CultureInfo.InvariantCulture)));
                server.SetAttribute("lm_status", licServerStatus);
                server.SetAttribute("lm_tooltip", tooltipStatusDesc);
                server.SetAttribute("is_candidate", row.IsCandidate.ToString());
                // Shows the converted date only when the status is older than five minutes, and
                // "Up-to-date" otherwise. Example: a status at 10:00 UTC viewed at 10:07 is before
                // the 10:02 cutoff, so the date is shown. Viewed at 10:03, the cutoff is 09:58 and
                // the text is "Up-to-date".
                server.SetAttribute("updated_on", row.ServerStatusDateUTC.HasValue ? (row.ServerStatusDateUTC.Value < DateTime.UtcNow.AddMinutes(-5) ? strServerStatusDate : "Up-to-date") : "");
                server.SetAttribute("read_license_file", row.HasLicenseFile.ToString());

                server.SetAttribute("recent_success_date", ConvertDateTimeFromUTCToSystemTimeZone(row.RecentSuccessfulQueryDateUTC, display));
                server.SetAttribute("related_servers_exist", row.RelatedServersExist.ToString());
                server.SetAttribute("is_token_enabled", row.IsTokenEnabled.ToString());

                // Reset is offered only when a license file was read and the user may administer
                // the server.
                server.SetAttribute("reset_license_enabled", (row.HasLicenseFile && row.PermissionToAdministerServer).ToString());

                // Hosts are emitted only for license types other than the unmanaged type and only
                // when the host list has entries. Other servers get a SERVER element with no HOST
                // children.
                if (row.LicenseType != LMPluginsManager.LicenseServerTypeUnmanaged.Type && row.Hosts != null && row.Hosts.Count > 0)
                {
                    foreach (LicenseServerHostDetails host in row.Hosts)
                    {
                        // Send times that are null or equal to SqlDateTime.MinValue (1753-01-01)
                        // display BaseBuilder.NOT_AVAILABLE instead of a converted date.
                        string strDate = host.PortStatusSendTime != null &&
                            host.PortStatusSendTime != SqlDateTime.MinValue.Value ? ConvertDateTimeFromUTCToSystemTimeZone(host.PortStatusSendTime, display) : BaseBuilder.NOT_AVAILABLE;

                        // Only a PARTIAL status sent within the broker's sampling interval plus
                        // three seconds has its vendor message line breaks turned into markup
                        // breaks. Example: with a 60-second interval, a send 62 seconds ago passes
                        // (62 <= 63), but one 64 seconds ago does not. This rewrites
                        // VendorStatusMessage on the host object itself, and the tooltip below
                        // reads that value.
                        if (host.PortStatusSendTime.HasValue
                            && host.BrokerPortStatusSamplingTime.HasValue
                            && host.PortStatus != null
                            && DateTime.UtcNow.Subtract(host.PortStatusSendTime.Value).TotalSeconds <= host.BrokerPortStatusSamplingTime + 3
                            && host.PortStatus == "PARTIAL"
                            && host.VendorStatusMessage != null)
                        {
                            host.VendorStatusMessage = host.VendorStatusMessage.Replace("\r\n", "</br>");
                        }

                        string portTooltip = strDate;
                        // With server-side sampling (flag char '1') the tooltip is just the port
                        // status. Otherwise a status other than UP yields "Error description:
                        // status,message</br> Recent send time: date", while UP yields only "
                        // Recent send time: date" with a leading space.
                        if (row.ServerSideSampling == '1')
                            portTooltip = host.PortStatus;
                        else
                            portTooltip = string.Format("{0} Recent send time: {1}", (host.PortStatus != "UP") ? string.Format("Error description: {0},{1}</br>", host.PortStatus, host.VendorStatusMessage ?? "") : "", strDate);

                        XmlElement hostNode = doc.CreateElement("HOST");
                        hostNode.SetAttribute("hostid", host.HostID.ToString());
                        hostNode.SetAttribute("name", host.HostName);
                        hostNode.SetAttribute("port", host.Port.ToString());
                        // The NO BROKER marker is shown to users as a waiting message instead of
                        // an uptime.
                        hostNode.SetAttribute("uptime", host.LmUptime == "NO BROKER" ? "Waiting for data from Broker" : host.LmUptime);
                        hostNode.SetAttribute("uptime_color", host.LmUptimeColor);
                        hostNode.SetAttribute("host_local_time", host.HostLocalTime);
                        hostNode.SetAttribute("host_time_zone", host.HostTimeZone);
                        hostNode.SetAttribute("broker_version", host.BrokerVersion);
                        hostNode.SetAttribute("broker_installation_path", host.BrokerInstallPath);
                        hostNode.SetAttribute("java_version", host.JavaVersion);
                        hostNode.SetAttribute("log_tooltip", portTooltip);
                        // buttons_enabled is empty when the host disallows administration, and
                        // otherwise "True" or "False" depending on the user's permission. The
                        // per-command flags below are added only when both the host and the
                        // permission allow administration.
                        var buttonsEnabled = host.EnableAdministration && row.PermissionToAdministerServer;
                        hostNode.SetAttribute("buttons_enabled", host.EnableAdministration ? buttonsEnabled.ToString() : "");
                        if (buttonsEnabled)
                        {
                            // Each command is enabled when IsNullOrEmpty reports no configured
                            // commands, or when the list holds an enabled entry for that command.
                            // A configured list with no enabled start entry therefore disables
                            // start.
                            var startEnabled = host.ConfiguredCommands.IsNullOrEmpty() || host.ConfiguredCommands.Any(c => c.Command == BrokerCommands.start && c.IsEnabled);
                            hostNode.SetAttribute("start_enabled", startEnabled.ToString());

                            var stopEnabled = host.ConfiguredCommands.IsNullOrEmpty() || host.ConfiguredCommands.Any(c => c.Command == BrokerCommands.stop && c.IsEnabled);
                            hostNode.SetAttribute("stop_enabled", stopEnabled.ToString());

                            var rereadEnabled = host.ConfiguredCommands.IsNullOrEmpty() || host.ConfiguredCommands.Any(c => c.Command == BrokerCommands.reread && c.IsEnabled);
                            hostNode.SetAttribute("reread_enabled", rereadEnabled.ToString());
                        }

                        // A broker can be removed only when an uptime was reported and it is not
                        // the NO BROKER marker.
                        bool removeEnabled = host.LmUptime != null && host.LmUptime != "NO BROKER";
                        hostNode.SetAttribute("remove_broker_enabled", removeEnabled.ToString());

                        // The customer's enable_file_fetching setting is looked up for every host.
                        // bool.Parse accepts only true or false text, ignoring case and
                        // surrounding white space, and throws otherwise. File fetching needs this
                        // setting, the host's flag and the admin permission together.
                        bool custEnableFileFetching = bool.Parse(CustomerMapper.Map[custName].Config.Get("enable_file_fetching"));
                        hostNode.SetAttribute("enable_fetch_file", (row.PermissionToAdministerServer && host.EnableFileFetch && custEnableFileFetching).ToString());

                        server.AppendChild(hostNode);
                    }
                }
                root.AppendChild(server);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Both PARAM elements go inside MESSAGE, the manifest version first and the MSI location
        /// second, each identified by its type attribute.
        /// </summary>
        public static string BuildAgentManifestMessage(string manifestVersion, string agentMsiLocation)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetAgentManifestResponse.ToString());

            XmlElement param = doc.CreateElement("PARAM");
            param.SetAttribute("type", "manifestversion");
            param.InnerText = manifestVersion;
            message.AppendChild(param);

            param = doc.CreateElement("PARAM");
            param.SetAttribute("type", "msilocation");
            param.InnerText = agentMsiLocation;
            message.AppendChild(param);
            // MESSAGE is attached to ULM only after its PARAM children are added. The resulting
            // XML is the same as if it were attached first.
            root.AppendChild(message);

            return doc.OuterXml;
        }

        /// <summary>
        /// Unlike the manifest message, these PARAM elements are children of ULM next to MESSAGE,
        /// and each is identified by a name attribute.
        /// </summary>
        public static string BuildGeneralInfoMessage(string serverVersion, string message, string bgcolor, string uptime)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement msg = doc.CreateElement("MESSAGE");
            msg.SetAttribute("type", MessageTypes.GetGeneralInfoResponse.ToString());
            root.AppendChild(msg);

            XmlElement param = doc.CreateElement("PARAM");
            param.SetAttribute("name", "server_version");
            param.InnerText = serverVersion;
            root.AppendChild(param);

            param = doc.CreateElement("PARAM");
            param.SetAttribute("name", "message");
            // Only the message PARAM carries a background colour.
            param.SetAttribute("bgcolor", bgcolor);
            param.InnerText = message;
            root.AppendChild(param);

            param = doc.CreateElement("PARAM");
            param.SetAttribute("name", "server_uptime");
            param.SetAttribute("server_uptime", "message");
            param.InnerText = uptime;
            root.AppendChild(param);

            return doc.OuterXml;
        }

        /// <summary>
        /// Uses the same response type as BuildGeneralInfoMessage but a different shape. Values
        /// become named child elements of a SERVER element instead of PARAM elements.
        /// </summary>
        public static string BuildGeneralInfo2Message(string serverVersion, string message, string bgcolor, string uptime, string warningMessage)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            doc.AppendChild(root);
            XmlElement msg = doc.CreateElement("MESSAGE");
            msg.SetAttribute("type", MessageTypes.GetGeneralInfoResponse.ToString());
            root.AppendChild(msg);

            XmlElement server = doc.CreateElement("SERVER");

            XmlElement param = doc.CreateElement("server_version");
            param.InnerText = serverVersion;
            server.AppendChild(param);

            param = doc.CreateElement("message");
            param.SetAttribute("bgcolor", bgcolor);
            param.InnerText = message;
            server.AppendChild(param);

            param = doc.CreateElement("server_uptime");
            param.InnerText = uptime;
            server.AppendChild(param);

            // The warning element always gets a red background, whatever warningMessage holds,
            // including empty text.
            param = doc.CreateElement("warning");
            param.SetAttribute("bgcolor", "#ff0000");
            param.InnerText = warningMessage;
            server.AppendChild(param);

            root.AppendChild(server);


            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the whole tree detached and attaches ULM to the document last. A null list
        /// produces an empty LICENSES element.
        /// </summary>
        public static string BuildLicensesShowListMessage(IList<License> licensesList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetLicensesShowListResponse.ToString());
            XmlElement licenses = doc.CreateElement("LICENSES");
            if (licensesList != null)
            {
                foreach (License l in licensesList)
                {
                    XmlElement license = doc.CreateElement("LICENSE");
                    license.SetAttribute("id", l.ID.ToString());
                    license.SetAttribute("name", l.Name);
                    // A null version and a missing description object are written as empty
                    // strings.
                    license.SetAttribute("version", (l.Version == null ? "" : l.Version));
                    license.SetAttribute("type", l.LicenseType.ToString());
                    license.SetAttribute("vendor", l.Vendor);
                    license.SetAttribute("description", (l.DescriptionObj == null ? "" : l.DescriptionObj.Description));
                    license.SetAttribute("server_name", l.ParentServer.Description);
                    // Emits lowercase "true" only when ShowInStatistics prints as exactly "T". Any
                    // other value, including "t", gives "false".
                    license.SetAttribute("show_in_statistics", (l.ShowInStatistics.ToString() == "T").ToString().ToLower());
                    licenses.AppendChild(license);
                }
            }
            message.AppendChild(licenses);
            root.AppendChild(message);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Writes one Server per LicenseServer with its id, its description as name, and its LM
        /// type. A null list gives an empty Servers element.
        /// </summary>
        public static string BuildServersListMessage(IList<LicenseServer> serversList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetServersListResponse.ToString());
            XmlElement servers = doc.CreateElement("Servers");
            if (serversList != null)
            {
                foreach (LicenseServer l in serversList)
                {
                    XmlElement server = doc.CreateElement("Server");
                    server.SetAttribute("id", l.ID.ToString());
                    server.SetAttribute("name", l.Description);
                    server.SetAttribute("type", l.LmType);
                    servers.AppendChild(server);
                }
            }
            message.AppendChild(servers);
            root.AppendChild(message);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Uses the same response type and Servers/Server element names as BuildServersListMessage
        /// but fills only name, so readers of this response see servers without id or type.
        /// </summary>
        public static string BuildServerDescriptionsListMessage(IList<string> serversList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetServersListResponse.ToString());
            XmlElement servers = doc.CreateElement("Servers");
            if (serversList != null)
            {
                foreach (string l in serversList)
                {
                    XmlElement server = doc.CreateElement("Server");
                    server.SetAttribute("name", l);
                    servers.AppendChild(server);
                }
            }
            message.AppendChild(servers);
            root.AppendChild(message);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// A null vendor list yields an empty Vendors element.
        /// </summary>
        public static string BuildVendorsListMessage(IList<VendorResponse> vendorsList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetVendorsListResponse.ToString());

            XmlElement vendors = doc.CreateElement("Vendors");
            if (vendorsList != null)
            {
                foreach (VendorResponse v in vendorsList)
                {
                    XmlElement vendor = doc.CreateElement("Vendor");
                    vendor.SetAttribute("name", v.Vendor);
                    vendors.AppendChild(vendor);
                }
            }
            message.AppendChild(vendors);
            root.AppendChild(message);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// The MESSAGE text is the boolean as "True" or "False". WARNINGS is added, and warnings
        /// enumerated, only when response is true, so warnings is not read when response is false.
        /// </summary>
        public static string BuildAlertResponseMessage(bool response, List<SystemWarning> warnings)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetAlertResponse.ToString());
            message.InnerText = response.ToString();
            root.AppendChild(message);
            doc.AppendChild(root);
            if (response)
            {
                XmlElement w = doc.CreateElement("WARNINGS");
                root.AppendChild(w);

                foreach (SystemWarning warn in warnings)
                {
                    XmlElement warning = doc.CreateElement("WARNING");
                    warning.SetAttribute("name", warn.WarningText);
                    w.AppendChild(warning);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Older alert format: delivery time as a rounded-up Date2Num number, and colours in 0x hex
        /// notation.
        /// </summary>
        public static string BuildAlertSystemMessagesMessage(IList<ConsoleAlert> responses)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetSystemMessagesResponse.ToString());
            XmlElement alert = doc.CreateElement("Alerts");
            if (responses != null)
            {
                foreach (ConsoleAlert a in responses)
                {

                    XmlElement alertErrorNode = doc.CreateElement("Alert");

                    alertErrorNode.SetAttribute("delivery_time", Convert.ToString(Math.Ceiling(Shared.Tools.Date2Num(a.DeliveryTimeUTC, true))));
                    // A missing severity shows as "None", and a missing title as an empty message.
                    alertErrorNode.SetAttribute("severity", a.Severity == null ? "None" : a.Severity);
                    alertErrorNode.SetAttribute("message", (a.AlertTitle == null ? "" : a.AlertTitle));
                    String color = "0x000000";
                    // Severity "alert" in any letter case colours the row red. Everything else
                    // stays black.
                    if (a.Severity != null && a.Severity.ToLower() == "alert")
                    {
                        color = "0xff0000";
                    }
                    alertErrorNode.SetAttribute("forecolor", color);

                    alert.AppendChild(alertErrorNode);
                }
            }
            message.AppendChild(alert);

            root.AppendChild(message);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Newer alert format: it converts delivery time to the display time zone, uses # colour
        /// notation, and adds source, server and id.
        /// </summary>
        public static string BuildAlertSystemMessages2Message(IList<ConsoleAlert> responses, Shared.VO.RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetSystemMessagesResponse.ToString());
            XmlElement alert = doc.CreateElement("Alerts");
            if (responses != null)
            {
                foreach (ConsoleAlert a in responses)
                {

                    XmlElement alertErrorNode = doc.CreateElement("Alert");

                    alertErrorNode.SetAttribute("delivery_time", ConvertDateTimeFromUTCToSystemTimeZone(a.DeliveryTimeUTC, display));
                    alertErrorNode.SetAttribute("severity", a.Severity ?? "None");
                    alertErrorNode.SetAttribute("message", (a.AlertTitle ?? string.Empty));
                    // The name of the Source value is spaced by SpaceCamelCase for display.
                    alertErrorNode.SetAttribute("source", a.Source.ToString().SpaceCamelCase());
                    // Alerts without a parent server or without a server description get an empty
                    // server attribute.
                    alertErrorNode.SetAttribute("server", a.ParentServer != null && a.ParentServer.Description != null ? a.ParentServer.Description : "");
                    alertErrorNode.SetAttribute("id", a.ID.ToString().Trim());
                    String color = "#000000";
                    if (a.Severity != null && a.Severity.ToLower() == "alert")
                    {
                        color = "#ff0000";
                    }
                    alertErrorNode.SetAttribute("forecolor", color);

                    alert.AppendChild(alertErrorNode);
                }
            }
            message.AppendChild(alert);

            root.AppendChild(message);
            doc.AppendChild(root);


            return doc.OuterXml;
        }

        /// <summary>
        /// Only projects with positive usage are written. Zero or negative levels are skipped.
        /// </summary>
        public static string BuildProjectLevelsMessage(IList<ProjectLevel> levels, Shared.VO.RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.GetProjectStatisticsResponse.ToString());

            XmlElement projects = doc.CreateElement("PROJECTS");
            foreach (ProjectLevel projstat in levels)
            {
                if (projstat.UsageLevel > 0)
                {

                    XmlElement project = doc.CreateElement("PROJECT");
                    project.SetAttribute("id", projstat.ProjectID.ToString());
                    // Null, empty or whitespace-only project names show as "NO PROJECT".
                    project.SetAttribute("name", projstat.ProjectName != null && projstat.ProjectName.Trim() != "" ? projstat.ProjectName : "NO PROJECT");
                    project.SetAttribute("usagetime", BaseBuilder.ConvertDouble(projstat.UsageLevel, display));
                    // Keeps a machine-readable copy next to the display-formatted value. For
                    // example, 3.14159 becomes "3.14" with a dot whatever the display culture.
                    project.SetAttribute("usagetime_invariant", Convert.ToString(Math.Round(projstat.UsageLevel, 2), System.Globalization.NumberFormatInfo.InvariantInfo));
                    projects.AppendChild(project);
                }
            }
            root.AppendChild(message);
            // PROJECTS is a sibling of MESSAGE under ULM, not a child of it.
            root.AppendChild(projects);
            doc.AppendChild(root);

            return doc.OuterXml;
        }
    }
}
