/*
 * Builds the XML reply strings for settings, downtime, idle time, audit, cleanup and LDAP
 * requests. Each builder starts a fresh XmlDocument with a ULM root and a MESSAGE element whose
 * type attribute names the reply, appends payload elements, and returns the document's OuterXml.
 * Most payloads are built attribute by attribute. The LDAP builders instead run XmlSerializer with
 * an empty namespace map and an XmlTextWriterFormattedNoDeclaration, then drop the text into an
 * element's InnerXml. Those LDAP builders catch any exception and return BuildErrorMessage output.
 * Times are turned into strings through ConvertDateTimeFromUTCToSystemTimeZone with the caller's
 * RequestHeader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server.VO;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using BravaTia.Shared.VO.LDAP;
using BravaTia.Shared.VO.LDAP.Response;
using BravaTia.Server.Logic;
using SeltaNo.Shared;
using LdapEntity = BravaTia.Shared.VO.LDAP.Response.LdapEntity;


namespace BravaTia.Server
{
	public sealed partial class XMLBuilder : BaseBuilder
	{
		#region ManageAdvancedSettings
		/// <summary>
		/// Appends four CONFIG elements to root, one for each of extension_io_rate,
		/// extension_cpu_rate, extension_user_rate and default_extension_cycle_time. Each takes its
		/// value from the config of the customer entry found by custName in CustomerMapper.Map.
		/// </summary>
		static XmlElement DefaultProcessAdvancedSettings(XmlDocument doc, XmlElement root, XmlElement configEl, string custName)
		{
			// configEl is reassigned before it is read, so the element passed in never reaches the
			// output.
			configEl = doc.CreateElement("CONFIG");

			configEl.SetAttribute("name", "extension_io_rate");
			configEl.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("extension_io_rate"));
			root.AppendChild(configEl);

			configEl = doc.CreateElement("CONFIG");

			configEl.SetAttribute("name", "extension_cpu_rate");
			configEl.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("extension_cpu_rate"));
			root.AppendChild(configEl);

			configEl = doc.CreateElement("CONFIG");

			configEl.SetAttribute("name", "extension_user_rate");
			configEl.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("extension_user_rate"));
			root.AppendChild(configEl);

			configEl = doc.CreateElement("CONFIG");

			configEl.SetAttribute("name", "default_extension_cycle_time");
			configEl.SetAttribute("value", CustomerMapper.Map[custName].Config.Get("default_extension_cycle_time"));
			root.AppendChild(configEl);

			// Only the last element built, default_extension_cycle_time, comes back to the caller;
			// the other three can be reached only through root.
			return configEl;
		}


		#endregion



		/// <summary>
		/// Emits one GROUP per ADGroupUsage, in list order, under a GROUPS element that comes after
		/// MESSAGE. An empty list still yields an empty GROUPS element.
		/// </summary>
		internal static string BuildADGroupsUsageMessage(IList<ADGroupUsage> groupsUsage)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			XmlElement xelMsg = doc.CreateElement("MESSAGE");
			xelMsg.SetAttribute("type", MessageTypes.LMA_UTILIZATION_BY_AD_Usage.ToString());
			root.AppendChild(xelMsg);

			XmlElement xelLines = doc.CreateElement("GROUPS");

			foreach (ADGroupUsage adUsage in groupsUsage)
			{
				XmlElement xelLine = doc.CreateElement("GROUP");
				
				xelLine.SetAttribute("name", adUsage.GroupName);
				xelLine.SetAttribute("server", adUsage.Server.ToString());
				xelLine.SetAttribute("vendor", adUsage.Vendor.ToString());
				xelLine.SetAttribute("feature", adUsage.Feature.ToString());
				// The hours attribute carries the Usage value; total_usage is a separate field.
				xelLine.SetAttribute("hours", adUsage.Usage.ToString());
				xelLine.SetAttribute("total_usage", adUsage.TotalUsage.ToString());
				xelLine.SetAttribute("relative_consumption", adUsage.RelativeConsumption.ToString());
				xelLine.SetAttribute("total", adUsage.TotalAvailable.ToString());
				xelLine.SetAttribute("utilization", adUsage.Utilization.ToString());
				xelLines.AppendChild(xelLine);
			}

			// GROUPS is attached only after it has been filled, but the order of appends has no
			// effect on the output, which is read once from OuterXml.
			root.AppendChild(xelLines);
			
			return doc.OuterXml;
		}

		/// <summary>
		/// Writes each user setting as its own child element of ULM, a sibling of MESSAGE, rather
		/// than as attributes.
		/// </summary>
		internal static string BuildUserSettingsResponse(UserSettings userSettings)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			XmlElement xelMsg = doc.CreateElement("MESSAGE");
			xelMsg.SetAttribute("type", MessageTypes.LMA_GET_USER_SETTINGS.ToString());
			root.AppendChild(xelMsg);

			XmlElement xelLines = doc.CreateElement("DATE_FORMAT");
			xelLines.InnerText = userSettings.DateFormat;
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("LOCALE");
			xelLines.InnerText = userSettings.Locale;
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("TIMEZONE");
			xelLines.InnerText = userSettings.TimeZone;
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("DECIMAL_SYMBOL");
			// The separator and page-size values go through Convert.ToString, so whatever type
			// they hold comes out in its default text form.
			xelLines.InnerText = Convert.ToString(userSettings.DecimalSymbol);
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("THOUSANDS_SEPARATOR");
			xelLines.InnerText = Convert.ToString(userSettings.ThousandsSeparator);
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("RECORDS_PER_PAGE");
			xelLines.InnerText = Convert.ToString(userSettings.RecordsPerPage);
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("AUTO_FIT");
			// AutoFit is held as a character flag: only '1' maps to "true", and every other
			// character, '0' included, maps to "false".
			xelLines.InnerText = userSettings.AutoFit == '1' ? "true" : "false";
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("USER_ID");
			// Owner is dereferenced here, so a settings object without an owner ends in a
			// NullReferenceException, which this method does not catch.
			xelLines.InnerText = userSettings.Owner.ID.ToString();
			root.AppendChild(xelLines);

			return doc.OuterXml;
		}

		/// <summary>
		/// This overload takes a User, not settings, and tags the reply as LMA_GET_USER. Its
		/// payload is just the user's ID and name.
		/// </summary>
		internal static string BuildUserSettingsResponse(User user)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			XmlElement xelMsg = doc.CreateElement("MESSAGE");
			xelMsg.SetAttribute("type", MessageTypes.LMA_GET_USER.ToString());
			root.AppendChild(xelMsg);

			XmlElement xelLines = doc.CreateElement("USERID");
			xelLines.InnerText = Convert.ToString(user.ID);
			root.AppendChild(xelLines);

			xelLines = doc.CreateElement("NAME");
			xelLines.InnerText = user.UserName;
			root.AppendChild(xelLines);

			return doc.OuterXml;
		}

		/// <summary>
		/// ASSET_INFOS is attached before the loop, and each string becomes the name attribute of
		/// its own ASSET_INFO element. Duplicate strings are written as duplicate elements.
		/// </summary>
		internal static string BuildAssetInfoList(IList<string> assetInfos)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			XmlElement xelMsg = doc.CreateElement("MESSAGE");
			xelMsg.SetAttribute("type", MessageTypes.LMA_CUSTOM_ASSET_INFO_SETTING.ToString());
			root.AppendChild(xelMsg);

			XmlElement xelInfoLines = doc.CreateElement("ASSET_INFOS");
			root.AppendChild(xelInfoLines);
			
			foreach (string assetInfo in assetInfos)
			{
				XmlElement xelInfoLine = doc.CreateElement("ASSET_INFO");
				xelInfoLine.SetAttribute("name", assetInfo);
				xelInfoLines.AppendChild(xelInfoLine);
			}
			return doc.OuterXml;
		}


		/// <summary>
		/// Builds one LINE per host, each with a POINTS list. Every session adds two POINTs that
		/// share one y value, one at its start and one at its end, so each session draws as a flat
		/// segment. Hosts are visited in the dictionary's key order.
		/// </summary>
		internal static string BuildDowntimeChartResponse(Dictionary<LMHost, List<LmUptime>> downSessions, BravaTia.Server.VO.HostDownTimeRequest hostAvailabilityReq, RequestHeader display)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_DOWN_TIME_CHART.ToString());
			rootEl.AppendChild(msgEl);

			XmlElement linesEl = doc.CreateElement("LINES");
			rootEl.AppendChild(linesEl);

			// Per-host offset that moves each host into its own band of four y values. It starts
			// at 0 and grows by 4 after each host.
			int greenVal = 0;
			foreach (LMHost lm in downSessions.Keys)
			{
				XmlElement lineEl = doc.CreateElement("LINE");
				linesEl.AppendChild(lineEl);

				lineEl.SetAttribute("host", lm.Hostname);
				lineEl.SetAttribute("port", lm.Port.ToString());
				// The labels are offset + 1, + 2 and + 3. For the second host, whose offset is 4,
				// they are unknown=5, down=6 and up=7.
				lineEl.SetAttribute("unknown", (greenVal + 1).ToString());
				lineEl.SetAttribute("down", (greenVal + 2).ToString());
				lineEl.SetAttribute("up", (greenVal + 3).ToString());

				List<LmUptime> lmSessions = downSessions[lm];

				XmlElement pointsEl = doc.CreateElement("POINTS");
				lineEl.AppendChild(pointsEl);

				int color = 0;
				foreach (LmUptime up in lmSessions)
				{

					// The y value is the status enum's integer plus the host offset. On the second
					// host, a status whose integer is 2 gives y = 6, which lines up with that
					// host's down label.
					color = ((int)up.Status) + greenVal;

					string startTime = ConvertDateTimeFromUTCToSystemTimeZone(up.DateFrom, display);

					// This starting value is used only for open sessions, and for those it is
					// overwritten just below.
					DateTime openEndUTC = DateTime.UtcNow;
					if (!up.DateTo.HasValue)
					{
						// An open session ends at the earlier of now and the request's EndTime,
						// compared by ticks. For example, with EndTime at 10:00 and the current
						// time at 12:00, the segment stops at 10:00.
						openEndUTC = new DateTime(Math.Min(DateTime.UtcNow.Ticks, hostAvailabilityReq.EndTime.Ticks));
					}

					// Closed sessions use their own DateTo; only open ones use the clipped end
					// computed above.
					string endTime = !up.DateTo.HasValue ? ConvertDateTimeFromUTCToSystemTimeZone(openEndUTC, display) : ConvertDateTimeFromUTCToSystemTimeZone(up.DateTo, display);

					XmlElement startPointEl = doc.CreateElement("POINT");
					startPointEl.SetAttribute("x", startTime);
					startPointEl.SetAttribute("y", color.ToString());

					XmlElement endPointEl = doc.CreateElement("POINT");
					endPointEl.SetAttribute("x", endTime);
					endPointEl.SetAttribute("y", color.ToString());

					pointsEl.AppendChild(startPointEl);
					pointsEl.AppendChild(endPointEl);
				}

				greenVal = greenVal + 4;
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Writes a flat STATUSES list with one STATUS element per session, taken host by host.
		/// Each element carries host, port, from, to, duration in seconds and status.
		/// </summary>
		internal static string BuildDowntimeSessionResponse(System.Collections.Generic.Dictionary<LMHost, System.Collections.Generic.List<LmUptime>> downSessions, BravaTia.Server.VO.HostDownTimeRequest hostAvailabilityReq, RequestHeader display)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_DOWN_TIME.ToString());
			rootEl.AppendChild(msgEl);

			XmlElement statusEl = doc.CreateElement("STATUSES");
			rootEl.AppendChild(statusEl);

			int greenVal = 0;

			foreach (LMHost lm in downSessions.Keys)
			{
				List<LmUptime> lmSessions = downSessions[lm];
				
				double actualTimeSeconds = 0;

				foreach (LmUptime up in lmSessions)
				{
					XmlElement startPointEl = doc.CreateElement("STATUS");
					startPointEl.SetAttribute("host", lm.Hostname);
					startPointEl.SetAttribute("port", lm.Port.ToString());
					startPointEl.SetAttribute("from", ConvertDateTimeFromUTCToSystemTimeZone((DateTime?)(up.DateFrom), display));
					// An open session gets an empty to attribute, while its duration is still
					// measured up to a clipped end.
					startPointEl.SetAttribute("to", !up.DateTo.HasValue ? "" : ConvertDateTimeFromUTCToSystemTimeZone(up.DateTo, display));

					// An open session is measured up to the earlier of now and the request
					// EndTime. For example, with from at 09:00, the current time at 09:30 and
					// EndTime at 11:00, the end is 09:30 and the duration is 1800 seconds. A
					// closed session uses DateTo minus DateFrom.
					actualTimeSeconds = !up.DateTo.HasValue ? (new DateTime(Math.Min(DateTime.UtcNow.Ticks, hostAvailabilityReq.EndTime.Ticks)) - up.DateFrom).TotalSeconds
											: (up.DateTo.Value - up.DateFrom).TotalSeconds;

					// The int cast truncates toward zero, so 1799.9 seconds is written as 1799.
					startPointEl.SetAttribute("duration", ((int)actualTimeSeconds).ToString());

					startPointEl.SetAttribute("status", up.Status.ToString());

					statusEl.AppendChild(startPointEl);

				}
				
				greenVal = greenVal + 4;
			}

			return doc.OuterXml;
		}

		#region SessionIdleTime

		/// <summary>
		/// Puts the feature name, version and the totals passed in onto SESSION_TIMES, then adds
		/// one SESSION_TIME per usable session with its start, end and an is_idle flag of 1 or 0.
		/// </summary>
		internal static string BuildSessionIdleTimeChartResponse(IList<SessionUsageIdleTime> sessionTimes, SessionIdleTimesRequest idleTimeRequest, RequestHeader display, string featureName, string featureVersion, double totalIdleTime, double totalIdleTimePercentage)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_SESSION_IDLE_TIME_CHART.ToString());
			rootEl.AppendChild(msgEl);

			XmlElement sessionTimesEl = doc.CreateElement("SESSION_TIMES");
			sessionTimesEl.SetAttribute("feature_name", featureName);
			sessionTimesEl.SetAttribute("feature_version", featureVersion);
			// These totals are written exactly as passed in; they are not recomputed from the
			// session list.
			sessionTimesEl.SetAttribute("total_idle_time", totalIdleTime.ToString());
			sessionTimesEl.SetAttribute("idle_time_percentage", totalIdleTimePercentage.ToString());

			rootEl.AppendChild(sessionTimesEl);

			foreach (SessionUsageIdleTime st in sessionTimes)
			{
				// DateTime.MinValue in either bound marks an unset time. Such a session is
				// skipped, so the child count can be smaller than the input count.
				if (st.StartTime == DateTime.MinValue || st.EndTime == DateTime.MinValue)
				{
					continue;
				}
				string startTime = ConvertDateTimeFromUTCToSystemTimeZone(st.StartTime, display);
				string endTime = ConvertDateTimeFromUTCToSystemTimeZone(st.EndTime, display);

				XmlElement sessionTimeEl = doc.CreateElement("SESSION_TIME");
				sessionTimeEl.SetAttribute("start_time", startTime);
				sessionTimeEl.SetAttribute("end_time", endTime);
				sessionTimeEl.SetAttribute("is_idle", st.IsIdle ? "1" : "0");
				sessionTimesEl.AppendChild(sessionTimeEl);
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Same layout as the chart reply, but each IDLE_TIME element carries a total_period string
		/// instead of an idle flag.
		/// </summary>
		internal static string BuildSessionIdleTimeResponse(IList<SessionIdleTime> sessionIdleTimes, SessionIdleTimesRequest idleTimeRequest, RequestHeader display, string featureName, string featureVersion, double totalIdleTime, double totalIdleTimePercentage)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);


			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_SESSION_IDLE_TIME.ToString());
			rootEl.AppendChild(msgEl);

			XmlElement idleTimesEl = doc.CreateElement("IDLE_TIMES");
			idleTimesEl.SetAttribute("feature_name", featureName);
			idleTimesEl.SetAttribute("feature_version", featureVersion);
			idleTimesEl.SetAttribute("total_idle_time", totalIdleTime.ToString());
			idleTimesEl.SetAttribute("idle_time_percentage", totalIdleTimePercentage.ToString());

			rootEl.AppendChild(idleTimesEl);

			foreach (SessionIdleTime st in sessionIdleTimes)
			{
				// Idle spans whose start or end is DateTime.MinValue are treated as unset and left
				// out of the output.
				if (st.StartIdleUtc == DateTime.MinValue || st.EndIdleUtc == DateTime.MinValue)
				{
					continue;
				}
				string startTime = ConvertDateTimeFromUTCToSystemTimeZone(st.StartIdleUtc, display);
				string endTime = ConvertDateTimeFromUTCToSystemTimeZone(st.EndIdleUtc, display);
				// The duration is the span in seconds, for example 90 for 10:00:00 to 10:01:30,
				// formatted by BuildDateFormatFromSeconds with its flag set to true.
				string duration = BuildDateFormatFromSeconds((st.EndIdleUtc - st.StartIdleUtc).TotalSeconds, true);

				XmlElement idleTimeEl = doc.CreateElement("IDLE_TIME");
				idleTimeEl.SetAttribute("start_time", startTime);
				idleTimeEl.SetAttribute("end_time", endTime);
				idleTimeEl.SetAttribute("total_period", duration);
				idleTimesEl.AppendChild(idleTimeEl);
			}

			return doc.OuterXml;
		}
		#endregion

		/// <summary>
		/// Writes one USER element per audit row, holding identity, feature, server, vendor and a
		/// converted start and end time.
		/// </summary>
		public static string BuildUserDetailsAuditReport(IList<UserAuditDetails> userDetailsAuditList, int total, bool isExport, RequestHeader display)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_USERS_DETAILS_REPORT.ToString());
			rootEl.AppendChild(msgEl);

			// TOTAL is written only when the result is not an export, so an export reply has no
			// TOTAL element at all.
			if (!isExport)
			{
				XmlElement totalEl = doc.CreateElement("TOTAL");
				totalEl.InnerText = total.ToString();
				rootEl.AppendChild(totalEl);
			}


			XmlElement usersEl = doc.CreateElement("USERS");
			rootEl.AppendChild(usersEl);

			foreach (UserAuditDetails audit in userDetailsAuditList)
			{
				
				XmlElement userEl = doc.CreateElement("USER");
				usersEl.AppendChild(userEl);

				userEl.SetAttribute("id", audit.UserID.ToString());
				userEl.SetAttribute("username", audit.UserName);
				userEl.SetAttribute("first_name", audit.FirstName);
				userEl.SetAttribute("last_name", audit.LastName);
				userEl.SetAttribute("feature_name", audit.FeatureName);
				userEl.SetAttribute("server_name", audit.ServerName);
				userEl.SetAttribute("vendor", audit.VendorName);
				userEl.SetAttribute("start_time", ConvertDateTimeFromUTCToSystemTimeZone(audit.StartTimeUTC, display));
				// When EndTimeUTC is null, the end time falls back to EndTimeCandidateUTC.
				userEl.SetAttribute("end_time", ConvertDateTimeFromUTCToSystemTimeZone(audit.EndTimeUTC != null ? audit.EndTimeUTC : audit.EndTimeCandidateUTC, display));
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Emits one HOST element per hostname, in input order. Duplicates are kept and an empty
		/// list gives an empty HOSTS element.
		/// </summary>
		internal static string BuildLmHostnamesList(IList<string> hostnames)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			//-- Message ---
			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_HOSTNAMES.ToString());
			rootEl.AppendChild(msgEl);

			XmlElement hostsEl = doc.CreateElement("HOSTS");
			rootEl.AppendChild(hostsEl);

			foreach (string hostname in hostnames)
			{
				XmlElement hostEl = doc.CreateElement("HOST");
				// The HOST element is attached before its name is set. This is harmless, because
				// the attribute is still set on the same node that is in the tree.
				hostsEl.AppendChild(hostEl);

				hostEl.SetAttribute("name", hostname);
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Writes one CLEANUP element per DataCleanup directly under ULM, after MESSAGE. Each holds
		/// its identity, its times, its record counts and a computed percent_done.
		/// </summary>
		internal static string BuildCleanupMonitoringResponse(List<DataCleanup> dataCleanupList, RequestHeader display)
		{
			#region Message Blocks

			XmlDocument doc = new XmlDocument();

			XmlElement rootEl = doc.CreateElement("ULM");
			doc.AppendChild(rootEl);

			//-- Message ---
			XmlElement msgEl = doc.CreateElement("MESSAGE");
			msgEl.SetAttribute("type", MessageTypes.LMA_GET_CLEANUP_PROGRESS.ToString());
			rootEl.AppendChild(msgEl);

			#endregion // Message Blocks

			foreach (DataCleanup dataCleanup in dataCleanupList)
			{
				// <CLEANUP>
				XmlElement cleanupProgress = doc.CreateElement("CLEANUP");
				rootEl.AppendChild(cleanupProgress);


				//	<id>
				XmlAttribute id = doc.CreateAttribute("id");
				id.Value = dataCleanup.ID.ToString();
				cleanupProgress.Attributes.Append(id);

				//	<cleanup_type>
				XmlAttribute cleanupType = doc.CreateAttribute("type");
				cleanupType.Value = dataCleanup.CleanupType;
				cleanupProgress.Attributes.Append(cleanupType);

				//	<name>
				XmlAttribute nameAttribute = doc.CreateAttribute("name");
				nameAttribute.Value = dataCleanup.ProcessName;
				cleanupProgress.Attributes.Append(nameAttribute);

				//	<description>
				XmlAttribute descriptionAttribute = doc.CreateAttribute("description");
				descriptionAttribute.Value = dataCleanup.ProcessDescription;
				cleanupProgress.Attributes.Append(descriptionAttribute);

				//	<start_time>
				XmlAttribute startTimeAttribute = doc.CreateAttribute("start_time");
				// All five time attributes go through the same conversion with the caller's
				// RequestHeader.
				startTimeAttribute.Value = ConvertDateTimeFromUTCToSystemTimeZone(dataCleanup.StartTime, display);
				cleanupProgress.Attributes.Append(startTimeAttribute);

				//	<end_time>
				XmlAttribute endTimeAttribute = doc.CreateAttribute("end_time");
				endTimeAttribute.Value = ConvertDateTimeFromUTCToSystemTimeZone(dataCleanup.EndTime, display);
				cleanupProgress.Attributes.Append(endTimeAttribute);

				//	<user_start_time>
				XmlAttribute userStartTimeAttribute = doc.CreateAttribute("user_start_time");
				userStartTimeAttribute.Value = ConvertDateTimeFromUTCToSystemTimeZone(dataCleanup.UserStartTime, display);
				cleanupProgress.Attributes.Append(userStartTimeAttribute);

				//	<user_end_time>
				XmlAttribute userEndTimeAttribute = doc.CreateAttribute("user_end_time");
				userEndTimeAttribute.Value = ConvertDateTimeFromUTCToSystemTimeZone(dataCleanup.UserEndTime, display);
				cleanupProgress.Attributes.Append(userEndTimeAttribute);

				//	<current_processed_time>
				XmlAttribute ProcessedTillTimeAttribute = doc.CreateAttribute("current_processed_time");
				ProcessedTillTimeAttribute.Value = ConvertDateTimeFromUTCToSystemTimeZone(dataCleanup.ProcessCurrentEndTime, display);
				cleanupProgress.Attributes.Append(ProcessedTillTimeAttribute);

				//	<total_records>
				XmlAttribute totalRecordsAttribute = doc.CreateAttribute("total_records");
				// A missing total count is written as an empty string rather than zero.
				if (dataCleanup.TotalRecords == null)
				{
					totalRecordsAttribute.Value = "";
				}
				else
				{
					totalRecordsAttribute.Value = dataCleanup.TotalRecords.ToString();
				}
				cleanupProgress.Attributes.Append(totalRecordsAttribute);

				//	<processed_records>
				XmlAttribute processedRecordsAttribute = doc.CreateAttribute("processed_records");
				// Calling ToString on a nullable with no value gives an empty string, so a missing
				// handled count also shows as empty.
				processedRecordsAttribute.Value = dataCleanup.NumberOfRecordsHandled.ToString();
				cleanupProgress.Attributes.Append(processedRecordsAttribute);

				//	<percent_done>
				XmlAttribute percentDoneAttribute = doc.CreateAttribute("percent_done");
				// A null total gives 0 percent, and a total of zero gives 100 percent. Any other
				// total uses integer division, so a fraction is truncated: 250 of 1000 gives 25,
				// and 999 of 1000 gives 99.
				if (dataCleanup.TotalRecords == null)
				{
					percentDoneAttribute.Value = "0";
				}
				else
				{
					if (dataCleanup.TotalRecords.Value == 0)
					{
						percentDoneAttribute.Value = "100";
					}
					else
					{
						// This branch reads NumberOfRecordsHandled.Value, so it needs a handled
						// count whenever the total is non-zero. Without one, an
						// InvalidOperationException is thrown.
						long percentage = dataCleanup.NumberOfRecordsHandled.Value * 100 / dataCleanup.TotalRecords.Value;
						percentDoneAttribute.Value = percentage.ToString();
					}
				}
				cleanupProgress.Attributes.Append(percentDoneAttribute);

				XmlAttribute creationSources = doc.CreateAttribute("creation_sources");
				creationSources.Value = dataCleanup.CreationSourcesString;
				cleanupProgress.Attributes.Append(creationSources);
			}


			return doc.OuterXml;
		}

		/// <summary>
		/// Serializes the whole hierarchy list in a single XmlSerializer call and places the result
		/// inside PREVIEW. Any failure returns an error message built from the exception text
		/// instead.
		/// </summary>
		internal static string BuildLdapPreviewResponse(IList<HierarchyObject> tree)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement rootEl = doc.CreateElement("ULM");
				doc.AppendChild(rootEl);

				//-- Message ---
				XmlElement msgEl = doc.CreateElement("MESSAGE");
				msgEl.SetAttribute("type", MessageTypes.LMA_GET_LDAP_PREVIEW.ToString());
				rootEl.AppendChild(msgEl);

				XmlElement treeEl = doc.CreateElement("PREVIEW");
				rootEl.AppendChild(treeEl);

				var ns = new XmlSerializerNamespaces();
				// Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding
				// its default xsi and xsd namespace declarations to the serialized root.
				ns.Add("", "");

				var xser = new XmlSerializer(typeof(List<HierarchyObject>));
				
				var buf = new StringWriter();
				XmlTextWriter xtw = new XmlTextWriterFormattedNoDeclaration(buf);
				
				xser.Serialize(xtw, tree, ns);

				// InnerXml parses the text as a fragment, and it would reject an XML declaration
				// inside an element. So the writer's output must not begin with one.
				treeEl.InnerXml = buf.ToString();
				buf.Close();

				return doc.OuterXml;
			}
			catch (Exception ex)
			{
				return BuildErrorMessage("Error Building Preview: " + ex.Message);
			}

		}

		/// <summary>
		/// Serializes each LdapSync on its own and joins the fragments inside LdapSyncs. That
		/// element is a child of MESSAGE, not of ULM as in the other LDAP builders.
		/// </summary>
		internal static string BuildLdapSyncDefResponse(IList<LdapSync> syncs)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement rootEl = doc.CreateElement("ULM");
				doc.AppendChild(rootEl);

				XmlElement msgEl = doc.CreateElement("MESSAGE");
				msgEl.SetAttribute("type", MessageTypes.LMA_GET_LDAP_SYNCS.ToString());
				rootEl.AppendChild(msgEl);

				XmlElement syncsEl = doc.CreateElement("LdapSyncs");
				msgEl.AppendChild(syncsEl);

				var ns = new XmlSerializerNamespaces();
				ns.Add("", "");

				string buf = "";
				// A single serializer instance is reused for every item in the loop.
				var xser = new XmlSerializer(typeof(LdapSync));
				
				// A null syncs list throws when the loop starts. The catch below then turns that
				// into an error reply.
				foreach (var sync in syncs)
				{

					var workbuf = new StringWriter();
					XmlTextWriter xtw = new XmlTextWriterFormattedNoDeclaration(workbuf);

					xser.Serialize(xtw, sync, ns);

					// Each fragment is appended as plain text, and the joined string is parsed
					// only once, when it is assigned to InnerXml.
					buf += workbuf.ToString();
					workbuf.Close();
					xtw.Close();

				}

				// An empty list leaves buf empty, which produces an empty LdapSyncs element.
				syncsEl.InnerXml = buf;

				return doc.OuterXml;
			}
			catch (Exception ex)
			{
				return BuildErrorMessage("Error Building LdapSyncs response : " + ex.Message);
			}
		}

		/// <summary>
		/// Writes TOTAL from the total argument, which need not match the number of entities
		/// serialized after it. Each entity is then serialized separately into LdapEntities.
		/// </summary>
		internal static string BuildLdapGetEntitiesResponse(IList<LdapEntity> entities, int total)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement rootEl = doc.CreateElement("ULM");
				doc.AppendChild(rootEl);

				XmlElement msgEl = doc.CreateElement("MESSAGE");
				msgEl.SetAttribute("type", MessageTypes.LMA_GET_LDAP_ENTITIES.ToString());
				rootEl.AppendChild(msgEl);

				XmlElement totalEl = doc.CreateElement("TOTAL");
				totalEl.InnerText = total.ToString();
				rootEl.AppendChild(totalEl);

				XmlElement syncsEl = doc.CreateElement("LdapEntities");
				rootEl.AppendChild(syncsEl);

				var ns = new XmlSerializerNamespaces();
				ns.Add("", "");

				string buf = "";
				var xser = new XmlSerializer(typeof(LdapEntity));

				// The entities are read through OrEmpty() from SeltaNo.Shared rather than
				// enumerated directly.
				foreach (var entity in entities.OrEmpty())
				{

					var workbuf = new StringWriter();
					XmlTextWriter xtw = new XmlTextWriterFormattedNoDeclaration(workbuf);

					xser.Serialize(xtw, entity, ns);

					buf += workbuf.ToString();
					workbuf.Close();
					xtw.Close();

				}

				// All entity fragments are parsed together as one InnerXml fragment. Malformed
				// text from any single item sends the whole reply into the catch.
				syncsEl.InnerXml = buf;

				return doc.OuterXml;
			}
			catch (Exception ex)
			{
				return BuildErrorMessage("Error Building LdapEntities response : " + ex.Message);
			}
		}

		/// <summary>
		/// Same pattern as the entities reply, but for LdapRelation items placed under
		/// LdapSyncEntities. Here the relations list is enumerated directly, so a null list ends in
		/// the error reply.
		/// </summary>
		internal static string BuildLdapGetSyncEntitiesResponse(IList<LdapRelation> relations, int total)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement rootEl = doc.CreateElement("ULM");
				doc.AppendChild(rootEl);

				XmlElement msgEl = doc.CreateElement("MESSAGE");
				msgEl.SetAttribute("type", MessageTypes.LMA_GET_LDAP_SYNC_ENTITIES.ToString());
				rootEl.AppendChild(msgEl);

				XmlElement totalEl = doc.CreateElement("TOTAL");
				totalEl.InnerText = total.ToString();
				rootEl.AppendChild(totalEl);

				XmlElement syncsEl = doc.CreateElement("LdapSyncEntities");
				rootEl.AppendChild(syncsEl);

				var ns = new XmlSerializerNamespaces();
				ns.Add("", "");

				string buf = "";
				var xser = new XmlSerializer(typeof(LdapRelation));

				foreach (var relation in relations)
				{
					var workbuf = new StringWriter();
					XmlTextWriter xtw = new XmlTextWriterFormattedNoDeclaration(workbuf);

					xser.Serialize(xtw, relation, ns);

					buf += workbuf.ToString();
					workbuf.Close();
					xtw.Close();
				}

				// With no relations, LdapSyncEntities stays empty while TOTAL still shows the
				// total that was passed in.
				syncsEl.InnerXml = buf;

				return doc.OuterXml;
			}
			catch (Exception ex)
			{
				return BuildErrorMessage("Error Building LdapSyncEntities response : " + ex.Message);
			}
		}

		/// <summary>
		/// Serializes each SyncName into a Syncs element under ULM, one fragment per name and in
		/// list order. Any exception is caught and returned as an error reply.
		/// </summary>
		internal static string BuildLdapSyncNamesResponse(IList<SyncName> syncNames)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement rootEl = doc.CreateElement("ULM");
				doc.AppendChild(rootEl);

				XmlElement msgEl = doc.CreateElement("MESSAGE");
				msgEl.SetAttribute("type", MessageTypes.LMA_GET_LDAP_SYNCS_NAME.ToString());
				rootEl.AppendChild(msgEl);

				XmlElement syncsEl = doc.CreateElement("Syncs");
				rootEl.AppendChild(syncsEl);

				var ns = new XmlSerializerNamespaces();
				ns.Add("", "");

				string buf = "";
				var xser = new XmlSerializer(typeof(SyncName));

				foreach (var name in syncNames)
				{
					var workbuf = new StringWriter();
					XmlTextWriter xtw = new XmlTextWriterFormattedNoDeclaration(workbuf);

					xser.Serialize(xtw, name, ns);

					buf += workbuf.ToString();
					workbuf.Close();
					xtw.Close();
				}

				// The concatenated SyncName fragments become the children of Syncs in a single
				// InnerXml assignment.
				syncsEl.InnerXml = buf;

				return doc.OuterXml;
			}
			catch (Exception ex)
			{
				return BuildErrorMessage("Error Building LdapSyncEntities response : " + ex.Message);
			}
		}
	}
}
