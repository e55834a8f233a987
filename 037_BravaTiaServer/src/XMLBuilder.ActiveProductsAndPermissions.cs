/*
 * Builds the server's ULM XML replies for active license consumption, workstation status, license
 * utilization, usage statistics, user, group and host lists, and per-feature and per-entity
 * permission settings. Most methods create an XmlDocument with a ULM root and a MESSAGE element
 * whose type attribute names the message, add payload elements, and return the serialized
 * OuterXml. A few go through XmlUlmContext instead, and one returns the context itself. In several
 * messages the payload sits beside MESSAGE under ULM rather than inside it, and that placement is
 * part of each format. The methods keep no state between calls; per-entity building takes its tag
 * names from GetTagsAndAttribute, and per-feature building uses PermissionFound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using Group = BravaTia.Server.DAL.Domain.Group;
using User = BravaTia.Server.DAL.Domain.User;
using BravaTia.Shared.XML;
using SeltaNo.Shared;
using BravaTia.Server.DAL.ACL.Domain;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server
{
	public sealed partial class XMLBuilder : BaseBuilder
	{
		/// <summary>
		/// Writes one PRODUCT element per consumed license under PRODUCTS, inside a MESSAGE of type
		/// PRODUCTS_STATUS2. Dates are rendered for the requesting display through the time zone
		/// and date helpers. Text fields are trimmed, with null turned into an empty string, or
		/// into NOT_AVAILABLE for the idle and heartbeat values.
		/// </summary>
		public static string BuildActiveProductsInfo2Message(IList<CurrentlyConsumedLicense> licenses, long total, RequestHeader display, bool isExport, bool useACL, LoginSession session, PagingData pagingData)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.PRODUCTS_STATUS2.ToString());

			// TOTAL and the paging data are left out for exports and when the caller asked to
			// exclude the count; when present they come before PRODUCTS inside MESSAGE.
			if (!isExport && !pagingData.ExcludeTotalCount)
			{
				var totalEl = doc.CreateElement("TOTAL");
				totalEl.InnerText = Convert.ToString(total);
				message.AppendChild(totalEl);
				AppendPaging(new XmlUlmContext.XmlItem(doc, message), pagingData);
			}

			var productsEl = doc.CreateElement("PRODUCTS");

			// A null list still yields an empty PRODUCTS element, so the reply keeps its shape.
			if (licenses != null)
			{
				foreach (var license in licenses)
				{
					// These three stay empty unless the license is borrowed with a linger time, so
					// every other row gets empty linger attributes.
					string idleTime = string.Empty, lingerDueDateString = string.Empty, lingerDueInSeconds = string.Empty;

					// Borrowed is a numeric flag where only 1 means borrowed. LingerTime is taken
					// as seconds, so 3600 gives a one-hour span whose description becomes
					// linger_time. The due date from GetLingerDueDate is written both as a display
					// date and, through ConvertDate, as linger_due_in_seconds.
					if (license.Borrowed == 1 && license.LingerTime != 0)
					{
						var ts = TimeSpan.FromSeconds(license.LingerTime);

						if (!ts.Equals(TimeSpan.Zero))
						{
							idleTime = ServerTools.GetTimeSpanDescription(ts);
							lingerDueDateString = ConvertDateTimeFromUTCToSystemTimeZone(license.GetLingerDueDate(), display);
							lingerDueInSeconds = ConvertDate(license.GetLingerDueDate(), display, false);
						}
					}

					var product = doc.CreateElement("PRODUCT");
					product.SetAttribute("version", (license.Version?.Trim()) ?? string.Empty);
					product.SetAttribute("username", license.UserName ?? string.Empty);
					product.SetAttribute("vendor", license.Vendor);
					product.SetAttribute("product", license.FeatureName);
					product.SetAttribute("host_ids", license.HostIds);
					product.SetAttribute("product_name", license.ProductName);

					string duration = "";

					// The LM start time is preferred unless it is unset (the default or SQL minimum) or the
					// first-execution marker; in that case the record's own start time is used.
					// When both are missing, the start attributes are empty and duration stays "".
					var startTime = (!CurrentlyConsumedLicense.IsUnset(license.LmStartTimeUTC) && license.LmStartTimeUTC != BravaTia.Shared.Public.Tools.FIRST_EXECUTION_TIME)
						? license.LmStartTimeUTC
						: license.StartTimeUTC;

					if (!CurrentlyConsumedLicense.IsUnset(startTime))
					{
						product.SetAttribute("start_time_in_seconds", ConvertDate(startTime, display, false));
						product.SetAttribute("start_time", ConvertDateTimeFromUTCToSystemTimeZone(startTime, display));

						// Duration is measured against UtcNow, so startTime must be UTC. A
						// start time in the future gives a negative duration.
						TimeSpan ts = DateTime.UtcNow.Subtract(startTime);
						// For a start 90 seconds ago TotalSeconds is about 90, which ConvertDouble
						// formats for the requesting display.
						duration = ConvertDouble(ts.TotalSeconds, display);
					}
					else
					{
						product.SetAttribute("start_time_in_seconds", string.Empty);
						product.SetAttribute("start_time", string.Empty);
					}

					product.SetAttribute("workstation", license.HostName);

					// An IP that is null or only whitespace is sent as an empty string; otherwise
					// it is sent trimmed.
					if (license.IP != null && license.IP.Trim() != "")
					{
						product.SetAttribute("ip", license.IP.Trim());
					}
					else
					{
						product.SetAttribute("ip", "");
					}

					product.SetAttribute("usage_session_id", license.SessionID.ToString());
					product.SetAttribute("duration", duration);
					product.SetAttribute("handle", license.Handle.ToString());
					product.SetAttribute("server_name", license.ServerName);
					product.SetAttribute("no_of_lics", license.NumOfLics.ToString());
					product.SetAttribute("quantity", license.Quantity.ToString());
					// Flag encodings differ per attribute: borrowed is True/False, while the two
					// enabled flags are 1/0, so changing either form changes the message format.
					product.SetAttribute("borrowed", license.Borrowed == 1 ? "True" : "False");
					product.SetAttribute("linger_time", idleTime.Trim());
					product.SetAttribute("linger_due", lingerDueDateString);
					product.SetAttribute("linger_due_in_seconds", lingerDueInSeconds);
					product.SetAttribute("password", license.Password);
					product.SetAttribute("close_app_enabled", license.CloseAppEnabled ? "1" : "0");
					product.SetAttribute("remove_lic_enabled", license.RemoveLicenseEnabled ? "1" : "0");
					// A null result from the conversion becomes NOT_AVAILABLE here, whereas an
					// unset start time is sent as an empty string.
					product.SetAttribute("last_heartbeat", ConvertDateTimeFromUTCToSystemTimeZone(license.AgentUserLastHearbeatUTC, display) ?? NOT_AVAILABLE);
					product.SetAttribute("is_agent_online", license.IsAgentUserOnline.ToString());

					// The user and recent idle times are strings of seconds reformatted by
					// BuildDateFormatFromSeconds; a null or blank value becomes NOT_AVAILABLE.
					if (license.UserIdleTime == null || license.UserIdleTime.Trim() == "")
					{
						product.SetAttribute("user_idle_time", NOT_AVAILABLE);
					}
					else
					{
						product.SetAttribute("user_idle_time", BuildDateFormatFromSeconds(license.UserIdleTime, true));
					}

					if (license.RecentIdleTime == null || license.RecentIdleTime.Trim() == "")
					{
						product.SetAttribute("recent_idle_time", NOT_AVAILABLE);
					}
					else
					{
						product.SetAttribute("recent_idle_time", BuildDateFormatFromSeconds(license.RecentIdleTime, true));
					}

					// idle_time is passed through as stored, without the reformatting applied to
					// the two values above.
					if (license.IdleTime == null || license.IdleTime.Trim() == "")
					{
						product.SetAttribute("idle_time", NOT_AVAILABLE);
					}
					else
					{
						product.SetAttribute("idle_time", license.IdleTime);
					}

					// Contact fields are trimmed when present, so a whitespace-only value is sent
					// as an empty string, the same as null.
					if (license.FirstName != null)
					{
						product.SetAttribute("firstname", license.FirstName.Trim());
					}
					else
					{
						product.SetAttribute("firstname", "");
					}

					if (license.LastName != null)
					{
						product.SetAttribute("lastname", license.LastName.Trim());
					}
					else
					{
						product.SetAttribute("lastname", "");
					}

					if (license.PhoneNumber != null)
					{
						product.SetAttribute("phone", license.PhoneNumber.Trim());
					}
					else
					{
						product.SetAttribute("phone", "");
					}

					if (license.Email != null)
					{
						product.SetAttribute("email", license.Email.Trim());
					}
					else
					{
						product.SetAttribute("email", "");
					}

					if (license.AdditionalKey != null && license.AdditionalKey.Trim() != "")
					{
						product.SetAttribute("additional_key", license.AdditionalKey.Trim());
					}
					else
					{
						product.SetAttribute("additional_key", "");
					}

					if (license.ProjectName != null && license.ProjectName.Trim() != "")
					{
						product.SetAttribute("project", license.ProjectName.Trim());
					}
					else
					{
						product.SetAttribute("project", "");
					}

					product.SetAttribute("proj_sessions_count", license.ProjectsSessionsCount.ToString());

					if (!string.IsNullOrWhiteSpace(license.GroupName))
					{
						product.SetAttribute("group", license.GroupName.Trim());
					}
					else
					{
						product.SetAttribute("group", "");
					}

					product.SetAttribute("license_type", license.LicenseType);
					product.SetAttribute("is_feature_accurate", license.IsFeatureAccurate.ToString());

					productsEl.AppendChild(product);
				}
			}

			message.AppendChild(productsEl);
			root.AppendChild(message);
			doc.AppendChild(root);
			return doc.OuterXml;
		}

		/// <summary>
		/// Returns a fixed CLOSE_APP acknowledgement that takes no input; SUCCESS and RESPONSE are
		/// siblings of MESSAGE under ULM, not its children.
		/// </summary>
		public static string BuildCloseApplicationReportMessage()
		{
			var doc = new XmlDocument();
			var root = doc.CreateElement("ULM");

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.CLOSE_APP.ToString());

			var successEl = doc.CreateElement("SUCCESS");
			successEl.InnerText = "True";

			var responseEl = doc.CreateElement("RESPONSE");
			responseEl.InnerText = "ok";

			doc.AppendChild(root);
			root.AppendChild(message);
			root.AppendChild(successEl);
			root.AppendChild(responseEl);

			return doc.OuterXml;
		}

		/// <summary>
		/// Builds the workstation list through XmlUlmContext and returns the context, so the caller
		/// can add to it or serialize it. The MESSAGE type is AGENT_USERS_STATUS_2, and
		/// WORKSTATIONS and TOTAL are added directly under ULM beside MESSAGE.
		/// </summary>
		public static XmlUlmContext BuildWorkstationsStatus3Message(ICollection<WorkstationStatusItem> rows, int? total, RequestHeader display)
		{
			// A null collection is rejected up front; an empty one yields an empty WORKSTATIONS
			// element.
			if (rows == null) { throw new ArgumentNullException("rows"); }

			var xml = XmlUlmContext.Create();

			xml.Ulm.AddMessage(MessageTypes.AGENT_USERS_STATUS_2);
			var rowsXml = ((XmlUlmContext.XmlItem)xml.Ulm).AddItem("WORKSTATIONS");

			foreach (var workstation in rows)
			{
				// A missing heartbeat becomes NOT_AVAILABLE. An idle time is reported only for an
				// online workstation that has a value, formatted with the invariant culture so the
				// decimal separator does not follow the server locale; offline or missing values
				// become NOT_AVAILABLE.
				rowsXml
					.AddItem("WORKSTATION")
					.SetAttribute("hostname", workstation.Hostname)
					.SetAttribute("ip", workstation.IP)
					.SetAttribute("lastuser", workstation.UserName)
					.SetAttribute("firstname", workstation.UserFirstName?.Trim())
					.SetAttribute("lastname", workstation.UserLastName?.Trim())
					.SetAttribute("agent_version", workstation.AgentVersion)
					.SetAttribute("last_heartbit", !workstation.LastHeartbit.HasValue ? NOT_AVAILABLE : ConvertDateTimeFromUTCToSystemTimeZone(workstation.LastHeartbit, display))
					.SetAttribute("user_idle_time", !workstation.UserIdleTime.HasValue || !workstation.IsOnline ? NOT_AVAILABLE : workstation.UserIdleTime.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
					.SetAttribute("online", workstation.IsOnline);
			}

			// TOTAL is appended after WORKSTATIONS and only when the caller supplied a count.
			if (total.HasValue)
			{
				((XmlUlmContext.XmlItem)xml.Ulm).AddItem("TOTAL").Element.InnerText = total.Value.ToString();
			}

			return xml;
		}


		public static string BuildWorkstationsPermissionsMessage(string custName)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.UPDATE_ENABLED.ToString());
			root.AppendChild(message);

			var workstations = doc.CreateElement("WORKSTATIONS");
			// show_controlled is 1 when the licensing manager instance for custName reports the
			// active agent as licensed, else 0; WORKSTATIONS sits beside MESSAGE under ULM.
			workstations.SetAttribute("show_controlled", BravaTiaLicensingManager.Instance(custName).IsActiveAgentLicensed ? "1" : "0");
			root.AppendChild(workstations);

			return doc.OuterXml;
		}

		/// <summary>
		/// response must not be null. Utilization points are written in ascending key order, each
		/// with its non-aggregated and aggregated percentage, all inside one UTILIZATIONS element
		/// that carries the overall license count.
		/// </summary>
		public static string BuildLicenseUtilizationMessage(LicenseUtilizationResponse response, RequestHeader display)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.LICENSES_UTILIZATION.ToString());
			root.AppendChild(message);

			var utilizationsEl = doc.CreateElement("UTILIZATIONS");
			utilizationsEl.SetAttribute("total_num_of_licenses", response.TotalNumberOfLicenses.ToString());

			XmlElement utilizationEl = null;

			if (response.Utilizations != null && response.Utilizations.Count > 0)
			{
				foreach (var utilization in response.Utilizations.OrderBy(u => u.Key))
				{
					utilizationEl = doc.CreateElement("UTILIZATION");
					utilizationEl.SetAttribute("num_of_licenses", utilization.Key.ToString());
					utilizationEl.SetAttribute("usage_percentage", ConvertDouble(utilization.Value.NonAggregatedLevel, display));
					utilizationEl.SetAttribute("usage_percentage_aggr", ConvertDouble(utilization.Value.AggregatedLevel, display));
					utilizationsEl.AppendChild(utilizationEl);
				}
			}

			message.AppendChild(utilizationsEl);

			// TOTALS is added only when there are totals; a single entry produces an empty TOTALS
			// element, because a range needs a following entry to close it.
			if (response.Totals != null && response.Totals.Count > 0)
			{
				var totalsEl = doc.CreateElement("TOTALS");
				XmlElement totalEl = null;

				// Consecutive entries form date ranges: each entry's level runs from its own date
				// to the next entry's date, and the last entry only closes the previous range. For
				// (d1,5),(d2,7),(d3,7) this gives 5 from d1 to d2 and 7 from d2 to d3. Entries
				// sharing a date emit nothing and the later one carries forward, so
				// (d1,5),(d1,6),(d2,8) gives only 6 from d1 to d2. The list's order therefore
				// decides the ranges.
				var totals = response.Totals;
				var prevElement = totals.First();
				foreach (var element in totals.Skip(1))
				{
					// The DateTime part of each Date is what gets compared and formatted into
					// from_date and to_date.
					var prevDate = prevElement.Date.DateTime;
					var date = element.Date.DateTime;

					if (prevDate != date)
					{
						totalEl = doc.CreateElement("TOTAL");
						totalEl.SetAttribute("num_of_licenses", prevElement.Level.ToString());
						totalEl.SetAttribute("from_date", new SlimDateTime(prevDate, display.TimeFormat).ToShortFormat());
						totalEl.SetAttribute("to_date", new SlimDateTime(date, display.TimeFormat).ToShortFormat());

						totalsEl.AppendChild(totalEl);
					}

					prevElement = element;
				}

				message.AppendChild(totalsEl);
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Rounds each figure to two decimals, so an efficiency of 45.678 becomes 45.68%. A value
		/// of -1 marks a figure as unavailable and becomes NOT_AVAILABLE, except hour_user_count,
		/// which is always written as a number. Convert.ToString uses the current culture, so the
		/// decimal separator follows the server locale.
		/// </summary>
		public static string BuildStatisticsMessage2(double hourUsersCount, double hourEfficiency, double averageUsersCount, double averageEfficiency)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.STATISTICS.ToString());

			var infoEl = doc.CreateElement("Info");
			infoEl.SetAttribute("hour_user_count", Convert.ToString(Math.Round(hourUsersCount, 2)));
			infoEl.SetAttribute("hour_efficiency", hourEfficiency == -1 ? NOT_AVAILABLE : Convert.ToString(Math.Round(hourEfficiency, 2)) + "%");
			infoEl.SetAttribute("daily_users_count", averageUsersCount == -1 ? NOT_AVAILABLE : Convert.ToString(Math.Round(averageUsersCount, 2)));
			infoEl.SetAttribute("daily_efficiency", averageEfficiency == -1 ? NOT_AVAILABLE : Convert.ToString(Math.Round(averageEfficiency, 2)) + "%");

			message.AppendChild(infoEl);

			root.AppendChild(message);

			doc.AppendChild(root);

			return doc.OuterXml;
		}

		/// <summary>
		/// Writes full user details, with USERS beside MESSAGE under ULM. enabled is true only when
		/// IsValid holds the character '1', and a null list yields an empty USERS element.
		/// </summary>
		public static string BuildUsersListMessage2(IList<User> responses)
		{
			var doc = new XmlDocument();
			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.USERS_LIST.ToString());
			root.AppendChild(message);

			var users = doc.CreateElement("USERS");
			root.AppendChild(users);
			if (responses != null)
			{
				foreach (var response in responses)
				{
					var user = doc.CreateElement("USER");
					user.SetAttribute("id", response.ID.ToString());
					user.SetAttribute("name", response.UserName);
					user.SetAttribute("first_name", response.FirstName);
					user.SetAttribute("last_name", response.LastName);
					user.SetAttribute("department", response.Department);
					user.SetAttribute("enabled", response.IsValid == '1' ? "true" : "false");
					users.AppendChild(user);
				}
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// This variant writes only id and name, with USERS nested inside MESSAGE rather than
		/// beside it. OrEmpty lets a null sequence produce an empty list.
		/// </summary>
		public static string BuildUsersListMessage(IEnumerable<UserHeader> users)
		{
			var xml = CreateContext();

			var usersXml = ((XmlUlmContext.XmlItem)xml.Ulm.AddMessage(MessageTypes.USERS_LIST))
				.AddItem("USERS");

			foreach (var user in users.OrEmpty())
			{
				usersXml.AddItem("USER").SetAttribute("id", user.ID).SetAttribute("name", user.UserName);
			}

			return xml.AsString();
		}

		/// <summary>
		/// Projects each User to a UserHeader; a null list passes null through, which the overload
		/// above treats as empty.
		/// </summary>
		public static string BuildUsersListMessage(IList<User> users)
		{
			return BuildUsersListMessage(users?.Select(user => user.ToUserHeader()));
		}

		/// <summary>
		/// responses is enumerated without a null check, so it must not be null. GROUPS sits beside
		/// MESSAGE, and enabled is true only for IsValid '1'.
		/// </summary>
		public static string BuildGroupsListMessage(IList<Group> responses)
		{
			var doc = new XmlDocument();
			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.GROUPSLIST.ToString());
			root.AppendChild(message);

			var groups = doc.CreateElement("GROUPS");
			root.AppendChild(groups);

			foreach (var response in responses)
			{
				var grp = doc.CreateElement("GROUP");
				grp.SetAttribute("id", response.ID.ToString());
				grp.SetAttribute("name", response.GroupName);
				grp.SetAttribute("enabled", response.IsValid == '1' ? "true" : "false");

				groups.AppendChild(grp);
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// The new host id travels as the text of a PARAM element beside MESSAGE.
		/// </summary>
		public static string BuildHostAddedMessage(int hostID)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.HOSTADDED.ToString());
			root.AppendChild(message);

			var param = doc.CreateElement("PARAM");
			param.InnerText = Convert.ToString(hostID);
			root.AppendChild(param);

			return doc.OuterXml;
		}

		#region Client Per Feature Support

		/// <summary>
		/// Linear search that returns true when any entry's trimmed PERMISSION_NAME equals
		/// strPermissionName exactly. Only the stored name is trimmed and the comparison is
		/// case-sensitive, so a stored 'max ' matches 'max' but a stored 'max' does not match 'max
		/// '. A null list gives false.
		/// </summary>
		public static bool PermissionFound(IList<FeaturePermission> lstPerFeaturePermissions, string strPermissionName)
		{ 
			if (lstPerFeaturePermissions != null)
			{
				foreach (FeaturePermission perpermission in lstPerFeaturePermissions)
				{
					if (perpermission.PERMISSION_NAME.Trim() == (strPermissionName))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Lists the permissions for a feature in two passes. First come the catalogue entries in
		/// lstPerFeaturePermissions that have no set value in lstPermissions, each with an empty
		/// value and its catalogue units and help. Then every set permission follows with its value
		/// and units. A catalogue permission that has a value therefore appears once, from the
		/// second pass. FEATURE and PERFEATURE_PERMISSIONS are siblings of MESSAGE under ULM.
		/// </summary>
		public static string BuildPerFeatureDataMessage(OptionFileFeature feature, IList<FeaturePermission> lstPermissions, IList<Permission> lstPerFeaturePermissions)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", MessageTypes.PERFEATURE.ToString());
			root.AppendChild(message);

			var featureEl = doc.CreateElement("FEATURE");
			featureEl.SetAttribute("name", feature.FeatureName);

			// Keyword attributes are written only when both name and value are non-blank. The
			// value attribute is spelled Keyword_value with a capital K, and since XML attribute
			// names are case-sensitive, readers must use that exact spelling.
			if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
			{
				featureEl.SetAttribute("keyword_name", feature.KeywordName);
				featureEl.SetAttribute("Keyword_value", feature.KeywordValue);
			}

			root.AppendChild(featureEl);

			var perfeature_permissions = doc.CreateElement("PERFEATURE_PERMISSIONS");
			root.AppendChild(perfeature_permissions);

			if (lstPerFeaturePermissions != null)
			{
				XmlElement perfeature_permission = null;

				foreach (var perpermission in lstPerFeaturePermissions)
				{
					var strPermissionName = perpermission.Name;
					// PermissionFound trims only the set permission's name, so the catalogue name
					// is compared exactly as stored.
					if (!PermissionFound(lstPermissions, strPermissionName))
					{
						perfeature_permission = doc.CreateElement("PERFEATURE_PERMISSION");
						perfeature_permission.SetAttribute("permission_name", strPermissionName);
						perfeature_permission.SetAttribute("value", string.Empty);
						perfeature_permission.SetAttribute("units", perpermission.Units);
						perfeature_permission.SetAttribute("help", perpermission.Help);
						perfeature_permissions.AppendChild(perfeature_permission);
					}
				}
			}

			if (lstPermissions != null)
			{
				XmlElement perfeature_permission = null;

				foreach (var perpermission in lstPermissions)
				{
					perfeature_permission = doc.CreateElement("PERFEATURE_PERMISSION");
					// Set permission names are trimmed before writing, matching how
					// PermissionFound compares them.
					var permissionName = perpermission.PERMISSION_NAME;
					permissionName = permissionName.Trim();
					perfeature_permission.SetAttribute("permission_name", permissionName);
					perfeature_permission.SetAttribute("value", perpermission.VAL.ToString());
					perfeature_permission.SetAttribute("units", perpermission.UNITS);
					perfeature_permission.SetAttribute("help", "help string");
					perfeature_permissions.AppendChild(perfeature_permission);
				}
			}

			return doc.OuterXml;
		}
		#endregion

		#region Client Per Entity support
		/// <summary>
		/// Builds a per-IP, per-host, per-host-group, per-user or per-group permissions message.
		/// Tag names and the id attribute come from GetTagsAndAttribute, so messageType must be one
		/// of those five; any other type leaves the entries null and the Trim calls below fail.
		/// lstPermissions must not be null.
		/// </summary>
		public static string BuildPerEntityDataMessage(OptionFileFeature feature, IList<PerEntityPermissionsData> lstPermissions, MessageTypes messageType)
		{
			var doc = new XmlDocument();

			var root = doc.CreateElement("ULM");
			doc.AppendChild(root);

			var message = doc.CreateElement("MESSAGE");
			message.SetAttribute("type", messageType.ToString());
			root.AppendChild(message);

			var featureEl = doc.CreateElement("FEATURE");
			featureEl.SetAttribute("name", feature.FeatureName);

			if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
			{
				featureEl.SetAttribute("keyword_name", feature.KeywordName);
				featureEl.SetAttribute("Keyword_value", feature.KeywordValue);
			}

			root.AppendChild(featureEl);

			var messageDetails = GetTagsAndAttribute(messageType);

			var rootTag = messageDetails[0].Trim();
			var nbTag = messageDetails[1].Trim();
			var idTag = messageDetails[2].Trim();
			// Only PERIP sets this to true, and then the entity's Name goes into an ip attribute
			// instead of name.
			bool isIp = (messageDetails[3].Trim() == "true");

			var perfeature_permissions = doc.CreateElement(rootTag);
			root.AppendChild(perfeature_permissions);

			// Rows are folded into one element per entity by watching for a change of Entity_ID,
			// so rows of one entity must be contiguous; an id that reappears later opens a second
			// element. -1 stands for no entity yet, so entity ids are expected to differ from it.
			int currentId = -1;
			XmlElement entityElement = null;
			foreach (var perpermission in lstPermissions)
			{
				var currentPermId = perpermission.Entity_ID;
				if (currentId != currentPermId)
				{
					entityElement = doc.CreateElement(nbTag);
					entityElement.SetAttribute(idTag.Trim(), perpermission.Entity_ID.ToString());
					if (isIp) // send IP
					{
						if (perpermission.Name != null)
						{
							entityElement.SetAttribute("ip", perpermission.Name);
						}
						else
						{
							entityElement.SetAttribute("ip", "");
						}
					}
					else // send host NAME
					{
						if (perpermission.Name != null)
						{
							entityElement.SetAttribute("name", perpermission.Name);
						}
						else
						{
							entityElement.SetAttribute("name", "");
						}
					}
					perfeature_permissions.AppendChild(entityElement);
				}

				// Each row adds one attribute to the current entity's element, matched by its
				// trimmed lower-case permission name. For example, rows (5, Exclude) and (5,
				// reserve with Val 3) yield one element with excluded=true and reserved=3. Unknown
				// names add nothing, and a repeated name overwrites its attribute.
				string perName = perpermission.PermissionName.Trim().ToLower();
				if (perName == "exclude")
				{
					entityElement.SetAttribute("excluded", "true");
				}
				if (perName == "include")
				{
					entityElement.SetAttribute("included", "true");
				}
				if (perName == "reserve")
				{
					entityElement.SetAttribute("reserved", Convert.ToString(perpermission.Val));
				}
				if(perName == "exclude_borrow")
				{
					entityElement.SetAttribute("borrow_excluded", "true");
				}
				if (perName == "include_borrow")
				{
					entityElement.SetAttribute("borrow_included", "true");
				}
				// For PERUSER a max row with a null Val writes no attribute; for the other types
				// the attribute is written whatever Val holds.
				if (perName == "max")
				{
					if (messageType == MessageTypes.PERUSER)
					{
						if (perpermission.Val != null)
						{
							entityElement.SetAttribute("max", Convert.ToString(perpermission.Val));
						}
					}
					else
					{
						entityElement.SetAttribute("max", Convert.ToString(perpermission.Val));
					}
				}

				currentId = currentPermId;
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Returns four strings in fixed positions: the container tag, the per-entity tag, the id
		/// attribute name, and "true" when the entity name is an IP address. Any other message type
		/// returns an array of four nulls.
		/// </summary>
		private static string[] GetTagsAndAttribute(MessageTypes messageType)
		{
			string[] lstTagss = new string[4];
			switch (messageType)
			{
				case MessageTypes.PERIP:
					lstTagss[0] = "PERIP_PERMISSIONS";
					lstTagss[1] = "PERIP_PERMISSION";
					lstTagss[2] = "id";
					lstTagss[3] = "true";
					break;
				case MessageTypes.PERHOST:
					lstTagss[0] = "PERHOST_PERMISSIONS";
					lstTagss[1] = "PERHOST_PERMISSION";
					lstTagss[2] = "host_id";
					lstTagss[3] = "false";
					break;
				case MessageTypes.PERHOSTGROUP:
					lstTagss[0] = "PERHOSTGROUP_PERMISSIONS";
					lstTagss[1] = "PERHOSTGROUP_PERMISSION";
					lstTagss[2] = "hostgroup_id";
					lstTagss[3] = "false";
					break;
				case MessageTypes.PERUSER:
					lstTagss[0] = "PERUSER_PERMISSIONS";
					lstTagss[1] = "PERUSER_PERMISSION";
					lstTagss[2] = "user_id";
					lstTagss[3] = "false";
					break;
				case MessageTypes.PERGROUP:
					lstTagss[0] = "PERGROUP_PERMISSIONS";
					lstTagss[1] = "PERGROUP_PERMISSION";
					lstTagss[2] = "group_id";
					lstTagss[3] = "false";
					break;
			}

			return lstTagss;
		}

		#endregion Client Per Entity support
	}
}
