/*
 * Builds the XML reply strings that the server returns for individual message types. Each static
 * method creates a new tree with a ULM root and a MESSAGE element whose type attribute is a
 * MessageTypes member name. It then appends the payload built from its arguments and returns the
 * serialized text. The methods share no state; some read per-customer licensing or configuration
 * keyed by custName, and one logs through the class logger before rethrowing. Missing optional
 * values are mostly written as empty or "0" attributes, so repeated elements keep the same
 * attribute set for the reader.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.VO;
using SeltaNo;
using SeltaNo.Shared;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using Newtonsoft.Json;
using log4net.Repository.Hierarchy;

namespace BravaTia.Server
{
	public sealed partial class XMLBuilder : BaseBuilder
	{

		#region Response messages

		/// <summary>
		/// Returns the new role's ID as an ID element beside MESSAGE under the ULM root, not inside
		/// MESSAGE.
		/// </summary>
		public static string BuildRoleAddedMessage(int roleID)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement xSeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(xSeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_ADD_ROLE.ToString());
			xSeltaNo.AppendChild(message);

			XmlElement id = doc.CreateElement("ID");
			id.InnerXml = roleID.ToString().Trim();
			xSeltaNo.AppendChild(id);

			return doc.OuterXml;
		}

        /// <summary>
        ///  Response for get license activity panel permissions message
        /// </summary>
        public static string BuildGetLicenseActivityPanelPermissionsMessage(Dictionary<string,string> response)
        {
            // An empty dictionary still yields an empty RESOURCES element, so the reader can
            // always find the container.
            XmlDocument doc = new XmlDocument();
            XmlElement xSeltaNo = doc.CreateElement("ULM");
            doc.AppendChild(xSeltaNo);
            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.MSG_GET_LICENSE_ACTIVITY_PANEL_PERMISSIONS.ToString());
            xSeltaNo.AppendChild(message);

            XmlElement resources = doc.CreateElement("RESOURCES");
            xSeltaNo.AppendChild(resources);

            // Writes one RESOURCE per dictionary entry, in the dictionary's enumeration order,
            // with the key as name and the value as status.
            foreach (var key in response.Keys)
            {
                XmlElement resource = doc.CreateElement("RESOURCE");
                resource.SetAttribute("name", key);
                resource.SetAttribute("status", response[key]);
                resources.AppendChild(resource);
            }

            return doc.OuterXml;
        }

        /// <summary>
        ///  Response for add ip message
        /// </summary>
        public static string BuildAddIPMessage(int? optInternetID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xSeltaNo = doc.CreateElement("ULM");
            doc.AppendChild(xSeltaNo);

            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.MSG_ADD_IP.ToString());
            xSeltaNo.AppendChild(message);

            XmlElement id = doc.CreateElement("ID");
            // Nullable ToString returns an empty string when there is no value, so a missing ID
            // yields an empty ID element rather than an exception.
            id.InnerXml = optInternetID.ToString();
            xSeltaNo.AppendChild(id);

            return doc.OuterXml;
        }

        /// <summary>
        ///  Response for get computers (hosts) for each network domain message.
        /// </summary>
        public static string BuildHostsPerPage(IList<Computer> computers, long totalHosts)
        {
            // build XML file and return it
            XmlDocument doc = new XmlDocument();
            XmlElement xSeltaNo = doc.CreateElement("ULM");
            doc.AppendChild(xSeltaNo);

            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.MSG_GET_HOSTS_PER_PAGE.ToString());
            xSeltaNo.AppendChild(message);

            // TOTAL carries the caller's full host count, not the length of this page. A client
            // paging through results gets, for example, 250 here while HOSTS holds only the 50
            // hosts passed in.
            XmlElement total = doc.CreateElement("TOTAL");
            total.InnerXml = totalHosts.ToString().Trim();
            xSeltaNo.AppendChild(total);

            XmlElement hosts = doc.CreateElement("HOSTS");
            xSeltaNo.AppendChild(hosts);

            // A null list leaves HOSTS empty, while TOTAL is still written.
            if (computers != null)
            {
                foreach (Computer comp in computers)
                {
                    XmlElement host = doc.CreateElement("HOST");

                    // Null fields become empty attributes, so each HOST always has id, hostname
                    // and ip. Hostname and IP are trimmed before they are written.
                    if (comp.ID.HasValue)
                        host.SetAttribute("id", comp.ID.ToString());
                    else
                        host.SetAttribute("id", "");

                    if (comp.Hostname != null)
                        host.SetAttribute("hostname", comp.Hostname.Trim());
                    else
                        host.SetAttribute("hostname", "");

                    if (comp.IP != null)
                        host.SetAttribute("ip", comp.IP.Trim());
                    else
                        host.SetAttribute("ip", "");

                    hosts.AppendChild(host);
                }
            }

            return doc.OuterXml;
        }

        public static string BuildLoginFormSettings(MessageTypes messageType, string sessionID, string userName, int? userID,
            bool disableGuestBtn, DefaultTimeZoneSettings defaultTimezoneSettings, bool allowTrustedAuthentication)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement xSeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(xSeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", messageType.ToString().Trim());
			xSeltaNo.AppendChild(message);

			// The message type picks the payload: login info returns session and user details,
			// login form settings returns button flags, and any other type gets neither block.
			// Every type still receives TIMEZONE.
			if (messageType == MessageTypes.MSG_LOGIN_INFO)
			{
				XmlElement session = doc.CreateElement("SESSION");
				// sessionID is trimmed with no null check, so callers must supply it for
				// MSG_LOGIN_INFO.
				session.InnerText = sessionID.Trim();
				xSeltaNo.AppendChild(session);

				session = doc.CreateElement("USERNAME");
				// USERNAME is appended even when userName is null; it is then an empty element.
				if (userName != null)
					session.InnerText = userName;
				xSeltaNo.AppendChild(session);

                session = doc.CreateElement("USERID");
                if (userName != null)
                    session.InnerXml = Convert.ToString(userID.Value);
                xSeltaNo.AppendChild(session);
            }
			else if (messageType == MessageTypes.MSG_LOGIN_FORM_SETTINGS)
			{
				XmlElement disableGuestBtns = doc.CreateElement("SHOW_GUEST_BTN");
				// bool.ToString gives "True" or "False", and that capitalized text is what the
				// client receives here and in SHOW_WIN_AUTH.
				disableGuestBtns.InnerText = disableGuestBtn.ToString().Trim();
				xSeltaNo.AppendChild(disableGuestBtns);

                XmlElement allowWindowsAuthElement = doc.CreateElement("SHOW_WIN_AUTH");
                allowWindowsAuthElement.InnerText = allowTrustedAuthentication.ToString();
                xSeltaNo.AppendChild(allowWindowsAuthElement);

            }
			var timeZone = doc.CreateElement("TIMEZONE");
			// With no settings object or no stored zone, TIMEZONE is empty. use_default falls back
			// to "False" when the settings object itself is null.
			timeZone.InnerText = defaultTimezoneSettings != null && defaultTimezoneSettings.DefaultTimeZoneSetting != null 
				? defaultTimezoneSettings.DefaultTimeZoneSetting.Trim() : string.Empty;
			timeZone.SetAttribute("use_default", defaultTimezoneSettings != null ? defaultTimezoneSettings.UseDefaultTimeZoneSetting.ToString() : "False");
			xSeltaNo.AppendChild(timeZone);

			return doc.OuterXml;
		}

		public static string BuildBrokerLmCommandsMessage(IList<BrokerLmCommands> commands, string hostName, TimeZoneInfo timezone)
		{
			// Both guards run before any XML is built, so a rejected call produces no partial
			// message.
			if(commands.IsNullOrEmpty())
			{
				throw new ArgumentNullException("commands");
			}

			if(hostName.IsNullOrEmpty())
			{
				throw new ArgumentNullException("hostName");
			}

			// Sort commands by ID to perform them sequentially
			commands = commands.OrderBy(c => c.ID).ToList();

			List<XElement> commandsXml = new List<XElement>();
			foreach(var command in commands)
			{
				// With no target time zone, the local time equals the stored UTC time. Otherwise
				// RequestTime is treated as UTC and shifted into the given zone.
				var requestTimeLocal = timezone == null ? command.RequestTime : TimeZoneInfo.ConvertTimeFromUtc(command.RequestTime, timezone);
				// An unknown command is sent with empty name and key. A known one sends its enum
				// name as name and its numeric value as key. Both timestamps use the invariant "G"
				// pattern (month/day/year with hours, minutes and seconds), so the text does not
				// vary with server culture. The command's own data nodes come from
				// GetCommandDataNodes and nest inside COMMAND.
				XElement commandEl = new XElement("COMMAND",
					new XAttribute("id", command.ID),
					new XAttribute("target_port", command.ParentHost.Port),
					new XAttribute("vendor", command.Vendor ?? ""),
					new XAttribute("name", command.Command != BrokerCommands.unknown ? command.Command.ToString() : ""),
					new XAttribute("key", command.Command != BrokerCommands.unknown ? ((int)command.Command).ToString() : ""),
					new XAttribute("requestTimeUTC", command.RequestTime.ToString("G", CultureInfo.InvariantCulture) ?? ""),
					new XAttribute("requestTime", requestTimeLocal.ToString("G", CultureInfo.InvariantCulture) ?? ""),
					command.GetCommandDataNodes());
				commandsXml.Add(commandEl);
			}

			// Unlike the XmlDocument builders, this returns XElement.ToString. The reply has the
			// ULM root with MESSAGE carrying type and serverName, followed by COMMANDS holding the
			// sorted command elements.
			return new XElement("ULM",
				new XElement("MESSAGE",
					new XAttribute("type", MessageTypes.MSG_BROKER_GET_LM_COMMANDS.ToString()),
					new XAttribute("serverName", hostName)),
						new XElement("COMMANDS", commandsXml)).ToString();
		}

		public static string BuildBrokerQueueFullMessage(string serverName)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement message = doc.CreateElement("ULM");
			doc.AppendChild(message);

			XmlElement type = doc.CreateElement("MESSAGE");
			// The reply carries only the message type and the broker's server name, with no
			// payload element.
			type.SetAttribute("type", MessageTypes.MSG_BROKER_QUEUE_FULL.ToString());
			type.SetAttribute("serverName", serverName);
			message.AppendChild(type);

			return doc.OuterXml;
		}

        public static string BuildDataCompletionStatusMessage(string serverName, string port, bool busy)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement message = doc.CreateElement("ULM");
            doc.AppendChild(message);

            XmlElement type = doc.CreateElement("MESSAGE");
            type.SetAttribute("type", MessageTypes.MSG_BROKER_REPORT_STATUS.ToString());

            // STATUS is a sibling of MESSAGE under ULM. Its status attribute is "True" when the
            // broker is busy and "False" otherwise.
            XmlElement status = doc.CreateElement("STATUS");
            status.SetAttribute("serverName", serverName);
            status.SetAttribute("port", port);
            status.SetAttribute("status", busy.ToString());

            message.AppendChild(type);
            message.AppendChild(status);

            return doc.OuterXml;
        }

        public static string BuildAgentVersionsMessage()
        {
            // build XML file and return it
            XmlDocument doc = new XmlDocument();
            XmlElement SeltaNo = doc.CreateElement("ULM");
            doc.AppendChild(SeltaNo);

            XmlElement message = doc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.MSG_AGENT_VERSIONS.ToString());
            SeltaNo.AppendChild(message);

            // add versions from greater to less
            var versionsList = Enum.GetValues(typeof(AgentVersions))
                .OfType<AgentVersions>()
                .Reverse();

            foreach (var version in versionsList)
			{
                // VERSION elements go inside MESSAGE rather than under the ULM root. The text of
                // each is the member's Description().
                var versionsXml = doc.CreateElement("VERSION");
				versionsXml.InnerText = version.Description();
				message.AppendChild(versionsXml);
			}

            return doc.OuterXml;
        }

        public static string BuildNoPermissionMessage()
        {
            XmlDocument doc = new XmlDocument();

            XmlElement message = doc.CreateElement("ULM");
            doc.AppendChild(message);

            XmlElement type = doc.CreateElement("MESSAGE");
            // A bare reply: only the MESSAGE element with the no-permission type and no payload.
            type.SetAttribute("type", MessageTypes.MSG_NO_PERMISSION.ToString());
            message.AppendChild(type);

            return doc.OuterXml;
        }

        #endregion

        #region Get Selected Statistics Message

        public static string BuildSelectedStatisticsResponse(
			List<SelectedStatisticsResponse> responseList)
		{
			XmlDocument doc = new XmlDocument();

			#region Validate Data

			try
			{
				// build XML file and return it
				XmlElement SeltaNo = doc.CreateElement("ULM");
				doc.AppendChild(SeltaNo);

				XmlElement message = doc.CreateElement("MESSAGE");
				message.SetAttribute("type", MessageTypes.MSG_GET_SELECTED_STATISTICS.ToString());
				SeltaNo.AppendChild(message);

				XmlElement info = doc.CreateElement("INFO");
				// restrict_add is always written as "0". Every PARM element is nested inside this
				// INFO element.
				info.SetAttribute("restrict_add", "0");
				SeltaNo.AppendChild(info);

				// A null or empty list yields INFO with no PARM children rather than an error.
				if (responseList != null 
						&& responseList.Count > 0)
				{
					foreach (SelectedStatisticsResponse selectedStatisticsResponse in responseList)
					{
						XmlElement param = doc.CreateElement("PARM");

						// Optional text fields become empty attributes when null, and optional
						// counts become "0". The client therefore always sees every attribute on
						// each PARM.
						param.SetAttribute("id", selectedStatisticsResponse.RequestID.ToString());

						if (selectedStatisticsResponse.ServerName != null)
							param.SetAttribute("server", selectedStatisticsResponse.ServerName.Trim());
						else
							param.SetAttribute("server", "");

						if (selectedStatisticsResponse.VendorName != null)
							param.SetAttribute("vendor", selectedStatisticsResponse.VendorName.Trim());
						else
							param.SetAttribute("vendor", "");

						// FeatureName is trimmed without a null check, so every response is
						// expected to carry a feature name.
						param.SetAttribute("feature", selectedStatisticsResponse.FeatureName.Trim());

						if (selectedStatisticsResponse.FeatureVersion != null)
							param.SetAttribute("version", selectedStatisticsResponse.FeatureVersion.Trim());
						else
							param.SetAttribute("version", "");

						if (selectedStatisticsResponse.ProductName != null)
							param.SetAttribute("product", selectedStatisticsResponse.ProductName.Trim());
						else
							param.SetAttribute("product", "");

						if (selectedStatisticsResponse.Quantity != null)
							param.SetAttribute("quantity", selectedStatisticsResponse.Quantity.ToString().Trim());
						else
							param.SetAttribute("quantity", "0");

						if (selectedStatisticsResponse.UsedLicenses != null)
							param.SetAttribute("used", selectedStatisticsResponse.UsedLicenses.ToString().Trim());
						else
							param.SetAttribute("used", "0");

						if (selectedStatisticsResponse.BorrowedLicenses != null)
							param.SetAttribute("borrowed", selectedStatisticsResponse.BorrowedLicenses.ToString().Trim());
						else
							param.SetAttribute("borrowed", "0");

						if (selectedStatisticsResponse.Usage != null)
							param.SetAttribute("usage", Convert.ToString(Math.Round(selectedStatisticsResponse.Usage ?? 0, 1), CultureInfo.InvariantCulture));
						else
							param.SetAttribute("usage", "0");

						if (selectedStatisticsResponse.BorrowUsage != null)
							param.SetAttribute("borrow_usage", Convert.ToString(Math.Round(selectedStatisticsResponse.BorrowUsage ?? 0, 1), CultureInfo.InvariantCulture));
						else
							param.SetAttribute("borrow_usage", "0");

						param.SetAttribute("license_type", selectedStatisticsResponse.LicenseType.ToString());
						param.SetAttribute("additional_key", selectedStatisticsResponse.AdditionalKey ?? string.Empty);

						info.AppendChild(param);
					}
				}
			}
			catch (Exception err)
			{
				// Only the exception message is logged here; the exception is then rethrown to the
				// caller.
				_logger.Error("BuildSelectedStatisticsResponse: " + err.Message);
				throw err;
			}

			#endregion

			return doc.OuterXml;
		}
		#endregion

		#region Get Selected Licenses Information Response

		public static string BuildLicensesInformationResponse(IList<License> response)
		{
			// build XML file and return it
			XmlDocument doc = new XmlDocument();

			XmlElement SeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(SeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_SELECTED_LICENSES_INFORMATION.ToString());
			SeltaNo.AppendChild(message);

			XmlElement licensesModel = doc.CreateElement("PARAMS");
			SeltaNo.AppendChild(licensesModel);

			// The response list must not be null; each license becomes one PARAM element under
			// PARAMS.
			foreach (License license in response)
			{
				XmlElement licenses = doc.CreateElement("PARAM");

				// Both dates are turned into numbers by Tools.Date2Num. date_to explicitly
				// requests TimeUnit.Second, while date_from uses that method's default unit.
				licenses.SetAttribute("date_from", Tools.Date2Num(license.DateFromUTC, true).ToString());

				if (license.DateToUTC != null)
				{
					licenses.SetAttribute("date_to", Tools.Date2Num(Convert.ToDateTime(license.DateToUTC), true, TimeUnit.Second).ToString());
				}
				else
				{
					licenses.SetAttribute("date_to", "");
				}

				// expiration_date is always written empty in this reply.
				licenses.SetAttribute("total", license.Quantity.ToString());  //Total licenses by DateFrom
				licenses.SetAttribute("expiration_date", "");

				licensesModel.AppendChild(licenses);
			}

			return doc.OuterXml;
		}
		#endregion

		#region Get Selected Licenses Procurement Response

		internal static string BuildLicenseProcurementResponse(IList<LicenseProcurement> response,
			long total, RequestHeader display, bool isExport)
		{
			// build XML file and return it
			XmlDocument doc = new XmlDocument();

			XmlElement SeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(SeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_SELECTED_LICENSES_PROCUREMENT.ToString());
			SeltaNo.AppendChild(message);

			// Exports omit TOTAL. TOTAL is the caller's overall count for paging, not the number
			// of licenses listed.
			if (!isExport)
			{
				XmlElement totalNode = doc.CreateElement("TOTAL");
				totalNode.InnerText = Convert.ToString(total, CultureInfo.InvariantCulture);
				message.AppendChild(totalNode);
			}

			// Unlike most builders here, TOTAL and the Licenses container are nested inside
			// MESSAGE rather than placed beside it under ULM.
			XmlElement licensesModel = doc.CreateElement("Licenses");
			message.AppendChild(licensesModel);

			foreach (LicenseProcurement license in response)
			{
				XmlElement licenses = doc.CreateElement("License");
				licenses.SetAttribute("id", license.ID.ToString());
				// The server, vendor, feature name and host IDs are read through ParentLicense and
				// its ParentServer, so both must be loaded for every procurement record.
				licenses.SetAttribute("server", license.ParentLicense.ParentServer.Description);
				licenses.SetAttribute("vendor", license.ParentLicense.Vendor);
				licenses.SetAttribute("feature_name", license.ParentLicense.Name);
				licenses.SetAttribute("host_ids", license.ParentLicense.HostIDs);
				licenses.SetAttribute("asset_info", license.AssetInfo);
				licenses.SetAttribute("product_name", license.ParentLicense.DescriptionObj == null ? "" : license.ParentLicense.DescriptionObj.Description);
				// An issued date in year 3000 is written as the text "Not started". Other issued,
				// start and expiration dates are converted from UTC using the request's display
				// header.
				licenses.SetAttribute("issued_date", license.Issued != null && license.Issued.Value.Year == 3000 ? "Not started" : ConvertDateTimeFromUTCToSystemTimeZone(license.Issued, display));
				licenses.SetAttribute("start_date", ConvertDateTimeFromUTCToSystemTimeZone(license.StartDate, display));
				licenses.SetAttribute("expiration_date", ConvertDateTimeFromUTCToSystemTimeZone(license.ExpirationDate, display));
				licenses.SetAttribute("quantity", license.Quantity.ToString());
				licenses.SetAttribute("version", license.ParentLicense.Version == null ? "" : license.ParentLicense.Version);
				licenses.SetAttribute("vendor_string", license.ParentLicense.VendorString == null ? "" : license.ParentLicense.VendorString);
				licenses.SetAttribute("vendor_info", license.VendorInfo == null ? "" : license.VendorInfo);
				licenses.SetAttribute("notice", license.Notice == null ? "" : license.Notice);
				licenses.SetAttribute("type", license.ParentLicense.LicenseType.ToString());
				// is_package is the lowercase text of whether PackageID equals zero: "true" or
				// "false".
				licenses.SetAttribute("is_package", (license.ParentLicense.PackageID == 0).ToString().ToLower());
				licenses.SetAttribute("sn", license.SN);
				licenses.SetAttribute("components_info", license.ComponentsInfo);

				var foreColor = "default";
				// The color is red when expiration is 7 days away or less, which includes dates
				// already past because TotalDays is then negative. For example, an expiry 3 days
				// out gives TotalDays 3, so the color is red.
				if (license.ExpirationDate != null && (license.ExpirationDate.Value - DateTime.UtcNow).TotalDays <= 7)
				{
					foreColor = "#ff0000";
				}

				// This check runs after the red one and overrides it. A license that is not yet
				// issued, or not yet started, shows blue even when it also expires within the
				// week.
				if ((license.Issued != null && license.Issued > DateTime.UtcNow) || (license.StartDate != null && license.StartDate > DateTime.UtcNow))
				{
					foreColor = "#0093AF";
				}

				licenses.SetAttribute("forecolor", foreColor);

				licensesModel.AppendChild(licenses);
			}

			return doc.OuterXml;
		}

		#endregion

		#region Monitored Processes (Licenses Release) messages

		public static string BuildMonitoredProcessesResponse(IList<MonitoredProcess> response, string custName, bool tokenFlexServersExist)
		{
			XmlDocument doc = new XmlDocument();

			// build XML file and return it
			XmlElement xSeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(xSeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_MONITORED_PROCESSES.ToString());
			xSeltaNo.AppendChild(message);

			XmlElement processes = doc.CreateElement("PROCESSES");
			xSeltaNo.AppendChild(processes);

			// The two licensing flags are read once for the customer before the loop and apply to
			// every process in the reply.
			var isActualUsageLicensed = BravaTiaLicensingManager.Instance(custName).IsActualUsageLicensed;
			var isActiveAgentLicensed = BravaTiaLicensingManager.Instance(custName).IsActiveAgentLicensed;

			foreach (MonitoredProcess process in response)
			{
				XmlElement xProcess = doc.CreateElement("PROCESS");

				xProcess.SetAttribute("id", process.ID.ToString());
				xProcess.SetAttribute("name", process.ProcName);
				xProcess.SetAttribute("description", process.ProcDesc);
				xProcess.SetAttribute("vendor", process.Vendor);
				// Enabled is stored as a character; only '1' gives "true", and any other character
				// gives "false".
				xProcess.SetAttribute("enabled", Convert.ToString(process.Enabled == '1').ToLower());
				// Without an active-agent license, enable_license_release is forced to "0"
				// whatever the stored setting is. save_activity is likewise forced to "0" without
				// an actual-usage license.
				xProcess.SetAttribute("enable_license_release", isActiveAgentLicensed ? process.ShutIdleSessions.ToString() : "0");
				xProcess.SetAttribute("release_method", process.ReleaseMethod.ToString());
				xProcess.SetAttribute("report_time", process.CycleTimeInSeconds.ToString());
				xProcess.SetAttribute("minimum_idle_time", process.MinIdleTimeInMinutes.ToString());
				xProcess.SetAttribute("release_threshold", process.ReleaseThreshold.ToString());
				// The release threshold is hidden only when the process vendor is the AutoCAD
				// vendor name and token-flex servers exist. In every other case
				// show_release_threshold is "true".
				xProcess.SetAttribute("show_release_threshold", (process.Vendor != VendorsRepository.AUTOCAD_VENDOR_NAME || !tokenFlexServersExist).ToString().ToLower());
				// The CPU, IO and user rates use the invariant culture, so decimals are written
				// with a dot.
				xProcess.SetAttribute("cpu", Convert.ToString(process.CpuRate, CultureInfo.InvariantCulture));
				xProcess.SetAttribute("io", Convert.ToString(process.IoRate, CultureInfo.InvariantCulture));
				xProcess.SetAttribute("user", Convert.ToString(process.UserRate, CultureInfo.InvariantCulture));
				xProcess.SetAttribute("consider_system_resources", process.ConsiderCPU.ToString());
				xProcess.SetAttribute("save_activity", isActualUsageLicensed ? process.TrackIdleTimes.ToString() : "0");
				xProcess.SetAttribute("minimum_inactivity_time", process.MinInacivityTimeInMinutes.ToString());

				// With no linked agent procedure, both procedure attributes are written as empty
				// strings rather than left off.
				var procedureId = "";
				var procedureName = "";
				if (process.AgentProcedure != null)
				{
					procedureId = process.AgentProcedure.ID.ToString();
					procedureName = process.AgentProcedure.Name;
				}
				xProcess.SetAttribute("procedureId", procedureId);
				xProcess.SetAttribute("procedureName", procedureName);

				processes.AppendChild(xProcess);
			}

			return doc.OuterXml;
		}
		#endregion

		#region Process Features

		public static string BuildProcessesFeaturesResponse(ISet<MonitoredProcFeature> response)
		{
			XmlDocument doc = new XmlDocument();

			// build XML file and return it
			XmlElement xSeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(xSeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_PROCESS_FEATURES.ToString());
			xSeltaNo.AppendChild(message);

			// FEATURE elements are appended directly under ULM after MESSAGE, in the set's
			// enumeration order, with no wrapping container.
			foreach (var process in response)
			{
				XmlElement xProcess = doc.CreateElement("FEATURE");
				xProcess.SetAttribute("name", process.FeatureName);

				xSeltaNo.AppendChild(xProcess);
			}

			return doc.OuterXml;
		}



		#endregion

		#region License Release Methods

		public static string BuildLicenseReleaseMethodsResponse(string custName, LicenseReleaseMethodsRequest licenseReleaseMethodsRequest)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement SeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(SeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_LICENSE_RELEASE_METHODS.ToString());
			SeltaNo.AppendChild(message);

			// UTIL_INACTIVE is always offered and is written first. The loop's condition never
			// matches it, so it is not written twice.
			XmlElement method = doc.CreateElement("METHOD");
			method.SetAttribute("value", LicenseReleaseMethod.UTIL_INACTIVE.ToString());
			SeltaNo.AppendChild(method);

			// Each remaining enum member is added only when its condition holds. Members not named
			// in the condition are never offered.
			foreach (int releaseMethodNumber in Enum.GetValues(typeof(LicenseReleaseMethod)))
			{
				LicenseReleaseMethod releaseMethod = (LicenseReleaseMethod)releaseMethodNumber;
				// && binds tighter than ||, so the licensing check applies only to
				// FEATURE_RESERVATION and BRAVATIA_AGENT. SYSTEM_INACTIVE depends only on the
				// process name in the request.
				if ((releaseMethod == LicenseReleaseMethod.FEATURE_RESERVATION
					|| releaseMethod == LicenseReleaseMethod.BRAVATIA_AGENT) && BravaTiaLicensingManager.Instance(custName).IsActiveAgentLicensed
					|| (releaseMethod == LicenseReleaseMethod.SYSTEM_INACTIVE && Tools.IsReleaseMethodExtensionAllowedToProcess(licenseReleaseMethodsRequest.ProcessName)))
				{
					method = doc.CreateElement("METHOD");
					method.SetAttribute("value", releaseMethod.ToString());
					SeltaNo.AppendChild(method);
				}
			}

			return doc.OuterXml;
		}
		#endregion

		#region Default Process Settings

		public static string BuildDefaultProcessSettingsResponse(string custName)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement SeltaNo = doc.CreateElement("ULM");
			doc.AppendChild(SeltaNo);

			XmlElement message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.MSG_GET_DEFAULT_PROCESS_SETTINGS.ToString());
			SeltaNo.AppendChild(message);

			XmlElement config = doc.CreateElement("CONFIG");
			config.SetAttribute("name", "default_idle_timeout_in_minutes");
			// Each CONFIG element copies a customer setting by key into value. The
			// minimum_inactivity_time entry reads the key minimum_inactivity_time_in_minutes, so
			// the name sent to the client differs from the configuration key.
			config.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("default_idle_timeout_in_minutes"));
			SeltaNo.AppendChild(config);

			config = doc.CreateElement("CONFIG");
			config.SetAttribute("name", "default_trashhold");
			config.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("default_trashhold"));
			SeltaNo.AppendChild(config);

			config = doc.CreateElement("CONFIG");
			config.SetAttribute("name", "shut_idle_sessions");
			config.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("shut_idle_sessions"));
			SeltaNo.AppendChild(config);

			config = doc.CreateElement("CONFIG");
			config.SetAttribute("name", "minimum_inactivity_time");
			config.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("minimum_inactivity_time_in_minutes"));
			SeltaNo.AppendChild(config);

			// DefaultProcessAdvancedSettings receives the same document and root, so anything it
			// appends follows the four CONFIG elements above.
			config = DefaultProcessAdvancedSettings(doc, SeltaNo, config, custName);

			return doc.OuterXml;
		}

        #endregion
    }

}
