/*
 * Serializes project, product, permission, license-activity, closed-process, token-family, denial
 * and directory-user data into XML response strings. Most builders create a fresh XmlDocument
 * whose single ULM root holds a MESSAGE element typed with a MessageTypes name. They then append
 * an optional TOTAL and a container with one element per record, and return OuterXml; the AD-user
 * builder fills an XmlUlmContext instead. Most timestamps pass through the two private UTC
 * converters, which use the time zone and format in the RequestHeader, while numbers go through
 * ConvertDouble with the same header. No state is shared between calls, and the project-details
 * and denial builders construct repositories for the customer name they receive.
 */
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using SeltaNo.Shared;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Tools = BravaTia.Shared.Public.Tools;


namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Builds the ProjectDetailResponse for one project: a PROJECT element with its fields,
        /// then optional USERS and GROUPS lists. Each group is reloaded from the customer's
        /// database, so the cost grows by one repository call per group.
        /// </summary>
        public static string BuildProjectDetailsMessage(Project proj, RequestHeader display, string custName)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            // An XmlDocument accepts only one root element, so ULM is appended first and every
            // later node hangs beneath it.
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.ProjectDetailResponse.ToString());
            node_ulm.AppendChild(node);

            // Project:
            var node_project = xmlDoc.CreateElement("PROJECT");
            node_project.SetAttribute("id", proj.ID.ToString());
            node_project.SetAttribute("name", proj.ProjectName);
            // IsValid is a char flag: only '1' gives "true", and any other character, including
            // '0', gives "false".
            node_project.SetAttribute("enabled", proj.IsValid == '1' ? "true" : "false");
            // Unlike the list builders, the project dates go through ConvertDate rather than the
            // private UTC converters in this file.
            node_project.SetAttribute("start_time", ConvertDate(proj.StartDate, display, false));
            node_project.SetAttribute("end_time", ConvertDate(proj.EndDate, display, false));
            node_project.SetAttribute("priority", proj.Priority.ToString());
            node_project.SetAttribute("allocated_time", proj.AllocatedTime.ToString());
            node_project.SetAttribute("percent_done", proj.PercentDone.ToString());
            node_ulm.AppendChild(node_project);

            // users list:
            if (proj.Users.Count > 0)
            {
                var node_users = xmlDoc.CreateElement("USERS");
                node_ulm.AppendChild(node_users);
                XmlAttribute attrName;
                XmlAttribute attrLastName;
                XmlAttribute attrFirstName;
                XmlAttribute attrDept;
                XmlAttribute attrDefaultProj;
                // Every USER gets the same six attributes in a fixed order; the XmlAttribute
                // locals are reassigned on each pass and carry nothing between users.
                foreach (UserHeader u in proj.Users)
                {
                    node = xmlDoc.CreateElement("USER");

                    attrName = xmlDoc.CreateAttribute("id");
                    attrName.Value = u.ID.ToString();
                    node.Attributes.Append(attrName);

                    attrName = xmlDoc.CreateAttribute("name");
                    attrName.Value = u.UserName;
                    node.Attributes.Append(attrName);

                    attrLastName = xmlDoc.CreateAttribute("lastname");
                    attrLastName.Value = u.LastName;
                    node.Attributes.Append(attrLastName);

                    attrFirstName = xmlDoc.CreateAttribute("firstname");
                    attrFirstName.Value = u.FirstName;
                    node.Attributes.Append(attrFirstName);

                    attrDept = xmlDoc.CreateAttribute("department");
                    attrDept.Value = u.Department;
                    node.Attributes.Append(attrDept);

                    attrDefaultProj = xmlDoc.CreateAttribute("is_default_project");
                    // The flag compares the user's default project id with this project's id, and
                    // the bool result is turned into a character through AsChar before it is
                    // written.
                    attrDefaultProj.Value = ((u.DefaultProjectId == proj.ID).AsChar()).ToString();
                    node.Attributes.Append(attrDefaultProj);

                    node_users.AppendChild(node);
                }
            }

            // groups list:
            if (proj.Groups.Count > 0)
            {
                // One repository serves every group in the loop; it is built only when groups
                // exist, which avoids the cost for projects without groups.
                GroupRepository groupsRepository = new GroupRepository(custName);
                var node_groups = xmlDoc.CreateElement("GROUPS");
                node_ulm.AppendChild(node_groups);

                Group group;
                foreach (Group gr in proj.Groups)
                {
                    // Only the group id is taken from proj.Groups; the full group, with its Users
                    // mapping, is fetched again so that GroupName and DefaultProject come from the
                    // stored record. gr.ID is nullable and .Value throws if a listed group has no
                    // id.
                    group = groupsRepository.GetById(gr.ID.Value, false, new List<MappingProxyType> { MappingProxyType.Users });

                    node = xmlDoc.CreateElement("GROUP");

                    var attr_id = xmlDoc.CreateAttribute("id");
                    attr_id.Value = group.ID.ToString();
                    node.Attributes.Append(attr_id);

                    var attr_name = xmlDoc.CreateAttribute("name");
                    attr_name.Value = group.GroupName;

                    var attr_def_proj = xmlDoc.CreateAttribute("is_default_project");
                    // When the group has no default project, the null-conditional yields null,
                    // which is not equal to a project id, so the flag is built from false.
                    attr_def_proj.Value = (group.DefaultProject?.ID == proj.ID).AsChar().ToString();
                    node.Attributes.Append(attr_def_proj);
                    // name is appended after is_default_project, so in the output the group's
                    // attributes appear as id, is_default_project, name.
                    node.Attributes.Append(attr_name);

                    node_groups.AppendChild(node);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the AllProjectsResponse list: a TOTAL count for the full result and a PROJECTS
        /// element with one PROJECT per entry in responses, which must not be null.
        /// </summary>
        public static string BuildProjectsListMessage(IList<Project> responses, RequestHeader display, int total)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.AllProjectsResponse.ToString());
            node_ulm.AppendChild(node);

            // Total count:
            if (display.XslFormat != "csv")
            {
                var node_total = xmlDoc.CreateElement("TOTAL");
                node_total.InnerText = Convert.ToString(total);
                node_ulm.AppendChild(node_total);
            }

            // projects list:
            XmlElement node_products = xmlDoc.CreateElement("PROJECTS");
            node_ulm.AppendChild(node_products);
            foreach (Project project in responses)
            {
                node = xmlDoc.CreateElement("PROJECT");
                node.SetAttribute("id", project.ID.ToString());
                node.SetAttribute("name", project.ProjectName);
                node.SetAttribute("enabled", project.IsValid == '1' ? "true" : "false");
                // A missing start date or one equal to DateTime.MinValue is written as an empty
                // string. Other values are converted from UTC, which can still yield null when the
                // header lacks a time zone or format.
                node.SetAttribute("start_date", project.StartDate != null && project.StartDate.HasValue && project.StartDate.Value != DateTime.MinValue ? ConvertDateTimeFromUTCToSystemTimeZone(project.StartDate, display) : "");
                // The end date gets no MinValue check of its own and relies entirely on the
                // converter's null rules.
                node.SetAttribute("end_date", ConvertDateTimeFromUTCToSystemTimeZone(project.EndDate, display));
                node.SetAttribute("created_in", project.CreationSource.ToString());
                node.SetAttribute("allocated_time", project.AllocatedTime.ToString());
                // A null priority is written as ProjectPriority.Unknown, so the attribute is never
                // empty.
                node.SetAttribute("priority", project.Priority == null ? ProjectPriority.Unknown.ToString() : project.Priority.ToString());
                node.SetAttribute("percent_done", project.PercentDone.ToString());
                node_products.AppendChild(node);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Lists every entity the caller can hold permissions on. A null list returns the standard
        /// error message instead of an empty document.
        /// </summary>
        public static string BuildAllPermissionsMessage(IList<AllPermissionsResponse> responses)
        {
            if (responses == null)
            {
                return BuildErrorMessage("Error in AllPermissions request");
            }
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.AllPermissionsResponse.ToString());
            node_ulm.AppendChild(node);
            foreach (AllPermissionsResponse response in responses)
            {
                // ENTITY elements are appended straight to ULM next to MESSAGE, with no wrapping
                // container element.
                XmlElement permissionNode = xmlDoc.CreateElement("ENTITY");
                permissionNode.SetAttribute("id", response.ID.ToString());
                permissionNode.SetAttribute("name", response.EntityName);
                node_ulm.AppendChild(permissionNode);
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the ProductsResponse: a PRODUCTS container holding one PRODUCT per feature, with
        /// its server, vendor, version and license data; responses must not be null.
        /// </summary>
        public static string BuildProductsListMessage(IList<ProductResponse> responses)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.ProductsResponse.ToString());
            node_ulm.AppendChild(node);

            // products list:
            XmlElement node_products = xmlDoc.CreateElement("PRODUCTS");
            node_ulm.AppendChild(node_products);
            foreach (ProductResponse product in responses)
            {
                node = xmlDoc.CreateElement("PRODUCT");
                node.SetAttribute("server", product.ServerName);
                node.SetAttribute("vendor", product.Vendor);
                node.SetAttribute("name", product.FeatureName);
                node.SetAttribute("version", product.FeatureVersion);
                node.SetAttribute("product_name", product.ProductName);
                node.SetAttribute("license_type", product.LicenseType);
                node.SetAttribute("additional_key", product.AdditionalKey);
                node_products.AppendChild(node);
            }

            return xmlDoc.OuterXml;
        }


        /// <summary>
        /// Converts a UTC time into the requester's time zone and formats it with the requester's
        /// TimeFormat under the invariant culture. It returns null when the value is missing, when
        /// TimeZoneData is null or when TimeFormat is blank. The permanent-license sentinel date is
        /// written as the word "Permanent" without conversion.
        /// </summary>
        private static string ConvertDateTimeFromUTCToSystemTimeZone(DateTime? dt, RequestHeader rh)
        {
            string dateTimeInStringFormatLocalized = null;

            if (dt.HasValue && rh.TimeZoneData != null && !string.IsNullOrWhiteSpace(rh.TimeFormat))
            {
                // The sentinel check runs before the time-zone conversion, so the fixed date is
                // recognized as stored and is never shifted into a local time.
                dateTimeInStringFormatLocalized = dt == Tools.PERMANENT_LICENSE_EXPIRATION_DATE
                    ? "Permanent"
                    : TimeZoneInfo.ConvertTimeFromUtc(dt.Value, rh.TimeZoneData).ToString(rh.TimeFormat, CultureInfo.InvariantCulture);
            }

            return dateTimeInStringFormatLocalized;
        }

        /// <summary>
        /// Same null rules as the full converter, but the local time is wrapped in a SlimDateTime
        /// with the requester's format, and its ToShortFormat text is returned. There is no
        /// "Permanent" special case here.
        /// </summary>
        private static string ConvertDateTimeFromUTCToSystemTimeZoneShortFormat(DateTime? dt, RequestHeader rh)
        {
            string dateTimeInStringFormatLocalized = null;

            if (dt.HasValue && rh.TimeZoneData != null && !string.IsNullOrWhiteSpace(rh.TimeFormat))
            {
                dateTimeInStringFormatLocalized = new SlimDateTime(TimeZoneInfo.ConvertTimeFromUtc(dt.Value, rh.TimeZoneData), rh.TimeFormat).ToShortFormat();
            }

            return dateTimeInStringFormatLocalized;
        }

        #region TFLex


        /// <summary>
        /// Builds the UserUsage2Response: one PRODUCT element per license-usage session, with user,
        /// host, feature, project, group and timing data. TOTAL is the unpaged count and is left
        /// out for exports; a null responses list yields an empty PRODUCTS element.
        /// </summary>
        public static string BuildUserUsage2Message(IList<LicenseActivityResponse> responses, long total, RequestHeader display, bool considerWorkHours, bool isExport, DateTime? filterStartTimeUTC, DateTime? filterEndTimeUTC, bool useACL, LoginSession session, string custName = null)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.UserUsage2Response.ToString());
            node_ulm.AppendChild(node);

            // Exports skip TOTAL because the count exists only for paging on screen.
            if (!isExport)
            {
                // Total count (without records per page limit)
                var node_total = xmlDoc.CreateElement("TOTAL");
                node_total.InnerText = Convert.ToString(total);
                node_ulm.AppendChild(node_total);
            }

            // products list:
            XmlElement node_products = xmlDoc.CreateElement("PRODUCTS");
            node_ulm.AppendChild(node_products);

            if (considerWorkHours)
            {
                JALDERENWeekDayRepository jaldeRenWeekDayRepository = new JALDERENWeekDayRepository(custName);
                var logic = jaldeRenWeekDayRepository.GetList();
            }

            if (responses != null)
            {
                foreach (LicenseActivityResponse lar in responses)
                {
                    node = xmlDoc.CreateElement("PRODUCT");
                    node.SetAttribute("usage_session_id", lar.ID.ToString());
                    // Text fields from the user record fall back to an empty string, so their
                    // attributes are always present with a value.
                    node.SetAttribute("user_name", lar.UserName ?? string.Empty);
                    node.SetAttribute("first_name", lar.FirstName ?? string.Empty);
                    node.SetAttribute("last_name", lar.LastName ?? string.Empty);
                    node.SetAttribute("email", lar.Email ?? string.Empty);
                    node.SetAttribute("hostname", lar.Hostname ?? string.Empty);
                    node.SetAttribute("start_time", ConvertDateTimeFromUTCToSystemTimeZone(lar.StartTimeUTC, display));
                    // A session with no end time is written as an empty string here rather than
                    // whatever the converter returns for a missing value, which keeps the
                    // attribute explicit for open sessions.
                    node.SetAttribute("end_time", !lar.EndTimeUTC.HasValue ? string.Empty : ConvertDateTimeFromUTCToSystemTimeZone(lar.EndTimeUTC, display));
                    node.SetAttribute("vendor", lar.Vendor);
                    node.SetAttribute("server", lar.ServerDescription);
                    node.SetAttribute("name", lar.FeatureName);
                    node.SetAttribute("version", lar.FeatureVersion);
                    node.SetAttribute("host_ids", lar.HostId);
                    node.SetAttribute("product_name", lar.ProductName);
                    // All four usage durations are formatted through ConvertDouble with the
                    // request header, so they follow the same number format.
                    node.SetAttribute("usagetime", ConvertDouble(lar.UsageTime, display));
                    node.SetAttribute("usagetime_filter", ConvertDouble(lar.FilterUsageTime, display));
                    node.SetAttribute("token_usagetime", ConvertDouble(lar.TokenUsageTime, display));
                    node.SetAttribute("token_usagetime_filter", ConvertDouble(lar.TokenFilterUsageTime, display));
                    node.SetAttribute("projectname", lar.ProjectName == null ? "" : lar.ProjectName);
                    node.SetAttribute("proj_sessions_count", lar.ProjectsSessionsCount.ToString());
                    node.SetAttribute("groupname", lar.GroupName == null ? "" : lar.GroupName);
                    // IP is trimmed before output; a null IP becomes an empty string.
                    node.SetAttribute("ip", lar.IP == null ? "" : lar.IP.Trim());
                    node.SetAttribute("number_of_licenses", lar.NumberOfLicenses.ToString());
                    // A blank IdleTime gives NOT_AVAILABLE. On screen the raw string passes
                    // through unchanged; for exports it is parsed as a double, divided by 3600 and
                    // formatted, so "5400" becomes 1.5. The parse uses the current culture and
                    // throws if the string is not numeric.
                    node.SetAttribute("idle_time",
                        lar.IdleTime.IsNullOrWhiteSpace()
                            ? NOT_AVAILABLE
                            : !isExport
                            ? lar.IdleTime
                            : ConvertDouble(double.Parse(lar.IdleTime) / 3600, display));
                    node.SetAttribute("license_type", lar.LicenseType.ToString());
                    node.SetAttribute("additional_key", lar.AdditionalKey ?? string.Empty);
                    node.SetAttribute("borrowed", lar.Borrowed.ToString());
                    node.SetAttribute("is_feature_accurate", lar.IsFeatureAccurate.ToString());
                    node.SetAttribute("source", lar.Source);

                    node_products.AppendChild(node);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a grouped activity summary under the caller-chosen message type: an
        /// ACTIVITY_GROUPS element named after request.GroupBy, with one ACTIVITY_GROUP per
        /// aggregated row holding the four usage totals.
        /// </summary>
        public static string BuildLicenseActivityByGroupMessage(MessageTypes messageType, UserUsageRequest request, IList<LicenseActivityByGroupResponse> responses, long total, RequestHeader display, bool isExport)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", messageType.ToString());
            node_ulm.AppendChild(node);

            // TOTAL is written only for on-screen requests whose paging data does not ask to
            // exclude the count. Either condition alone suppresses it.
            if (!isExport && !request.BaseInfo.PagingData.ExcludeTotalCount)
            {
                // Total count (without records per page limit)
                var node_total = xmlDoc.CreateElement("TOTAL");
                node_total.InnerText = Convert.ToString(total);
                node_ulm.AppendChild(node_total);
            }

            XmlElement node_products = xmlDoc.CreateElement("ACTIVITY_GROUPS");
            // The grouping column is recorded once on the container so that the client can label
            // the group_column values of every row.
            node_products.SetAttribute("group_column_name", request.GroupBy);
            node_ulm.AppendChild(node_products);

            string group_name = null;
            if (responses != null && responses.Count > 0)
            {
                foreach (LicenseActivityByGroupResponse lar in responses)
                {
                    node = xmlDoc.CreateElement("ACTIVITY_GROUP");

                    group_name = lar.GroupByField;
                    // An empty or null grouping value gets a readable placeholder only for the
                    // "Group" and "Project" groupings. For example, GroupBy "Group" with an empty
                    // field gives "UNGROUPED", while any other GroupBy keeps the empty or null
                    // value.
                    if (request.GroupBy == "Group" && string.IsNullOrEmpty(lar.GroupByField))
                    {
                        group_name = "UNGROUPED";
                    }
                    else if (request.GroupBy == "Project" && string.IsNullOrEmpty(lar.GroupByField))
                    {
                        group_name = "NO PROJECT";
                    }


                    node.SetAttribute("group_column", group_name);

                    node.SetAttribute("usagetime", ConvertDouble(lar.UsageTime, display));
                    node.SetAttribute("usagetime_filter", ConvertDouble(lar.FilterUsageTime, display));
                    node.SetAttribute("token_usagetime", ConvertDouble(lar.TokenUsageTime, display));
                    node.SetAttribute("token_usagetime_filter", ConvertDouble(lar.TokenFilterUsageTime, display));

                    node_products.AppendChild(node);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Returns the column names a license-activity report can be grouped by, as COLUMN elements
        /// under COLUMNS. A null list yields an empty COLUMNS element.
        /// </summary>
        public static string BuildLicenseActivityGroupColumnsMessage(IList<string> columns)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.LicenseActivityGroupColumnsResponse.ToString());
            node_ulm.AppendChild(node);

            XmlElement node_columns = xmlDoc.CreateElement("COLUMNS");
            node_ulm.AppendChild(node_columns);

            if (columns != null)
            {
                foreach (string column in columns)
                {
                    node = xmlDoc.CreateElement("COLUMN");
                    node.SetAttribute("name", column);
                    node_columns.AppendChild(node);
                }
            }

            return xmlDoc.OuterXml;
        }

        #endregion


        /// <summary>
        /// Builds the UTotalLicenseUsageResponse from aggregated totals. Only the first entry of
        /// responses is read; its usage time becomes TOTAL's text and its filtered and token
        /// figures become attributes.
        /// </summary>
        public static string BuildUTotalLicenseUsageMessage(
            IList<LicenseActivityTotalDurationResponse> responses,
            RequestHeader display,
            bool considerWorkHours,
            DateTime? filterStartTimeUTC,
            DateTime? filterEndTimeUTC,
            string custName)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.UTotalLicenseUsageResponse.ToString());
            node_ulm.AppendChild(node);

            // A null list yields a message with no TOTAL. A non-null list must hold at least one
            // entry, because First throws InvalidOperationException on an empty list.
            if (responses != null)
            {
                // Total count (without records per page limit)
                var node_total = xmlDoc.CreateElement("TOTAL");
                node_total.InnerText = ConvertDouble(responses.First().UsageTime, display);
                node_total.SetAttribute("totalusagetime_filter", ConvertDouble(responses.First().FilterUsageTime, display));
                node_total.SetAttribute("token_usagetime", ConvertDouble(responses.First().TokenUsageTime, display));
                node_total.SetAttribute("token_usagetime_filter", ConvertDouble(responses.First().TokenFilterUsageTime, display));

                node_ulm.AppendChild(node_total);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the ClosedProcessesResponse: one PROCESS per closed process with user,
        /// workstation, time, process, features, reason and document. Token-flex mode adds the
        /// family columns. The list is non-generic, so each item is cast to Closure as it is
        /// enumerated.
        /// </summary>
        public static string BuildClosedProcessesMessage(IList responses, long total, RequestHeader display, bool isExport, bool isTokenFlex)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.ClosedProcessesResponse.ToString());
            node_ulm.AppendChild(node);

            if (!isExport)
            {
                // Total count (without records per page limit)
                var node_total = xmlDoc.CreateElement("TOTAL");
                node_total.InnerText = total.ToString();
                // Here TOTAL is appended inside the MESSAGE element rather than directly under ULM
                // as in the other builders, so clients must read it from that position.
                node.AppendChild(node_total);
            }

            XmlElement node_products = xmlDoc.CreateElement("PROCESSES");
            node_ulm.AppendChild(node_products);
            foreach (Closure closure in responses)
            {
                node = xmlDoc.CreateElement("PROCESS");
                // user_name dereferences ClosingUser directly, while the name fields below use
                // null-conditional access.
                node.SetAttribute("user_name", closure.ClosingUser.UserName);
                node.SetAttribute("workstation", closure.Workstation);
                node.SetAttribute("closing_time", ConvertDateTimeFromUTCToSystemTimeZone(closure.ClosingTimeUTC, display));
                node.SetAttribute("proc_name", closure.ProcessName);
                node.SetAttribute("features", closure.ProductsList);
                node.SetAttribute("reason", closure.Reason);
                node.SetAttribute("doc_name", closure.DocumentName);
                node.SetAttribute("server", closure.ServerName == null ? "" : closure.ServerName);

                // First and last names are trimmed when present and written as empty strings
                // otherwise, so both attributes always appear.
                if (closure.ClosingUser?.FirstName != null)
                {
                    node.SetAttribute("firstname", closure.ClosingUser.FirstName.Trim());
                }
                else
                {
                    node.SetAttribute("firstname", "");
                }

                if (closure.ClosingUser?.LastName != null)
                {
                    node.SetAttribute("lastname", closure.ClosingUser.LastName.Trim());
                }
                else
                {
                    node.SetAttribute("lastname", "");
                }

                // Family data is written only in token-flex mode. A missing Family gives null for
                // the name and rate, and the converter's null for the date.
                if (isTokenFlex)
                {
                    node.SetAttribute("family_name", closure.Family?.FamilyName);
                    node.SetAttribute("deprecated_date", ConvertDateTimeFromUTCToSystemTimeZone(closure.Family?.DateTo, display));
                    node.SetAttribute("token_rate", closure.Family?.TokenRate.ToString());
                }

                node_products.AppendChild(node);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the TokenFlexClosedProcessesSummaryResponse: one FAMILY per token family with its
        /// name, localized deprecation date and token amount, all inside a FAMILIES container.
        /// </summary>
        public static string BuildTokenFlexClosedProcessesSummaryMessage(IList<TokenFlexFamilySum> responses, RequestHeader display)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", MessageTypes.TokenFlexClosedProcessesSummaryResponse.ToString());
            node_ulm.AppendChild(node);

            XmlElement node_families = xmlDoc.CreateElement("FAMILIES");
            node_ulm.AppendChild(node_families);
            foreach (TokenFlexFamilySum closure in responses.OrEmpty())
            {
                node = xmlDoc.CreateElement("FAMILY");
                node.SetAttribute("family_name", closure.FamilyName);
                node.SetAttribute("deprecated_date", ConvertDateTimeFromUTCToSystemTimeZone(closure.DateTo, display));
                node.SetAttribute("tokens_amount", closure.TokensAmount.ToString());

                node_families.AppendChild(node);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a denial list under the caller-supplied message type: TOTAL is always written,
        /// followed by one DENIAL per record. pendingIds marks which denials are flagged as
        /// pending.
        /// </summary>
        public static string BuildDenialMessage(MessageTypes messageType,
            IList<Denial> responses,
            long total,
            RequestHeader display,
            string custName,
            IList<int> pendingIds = null
            )
        {
            DenialRepository denialRepository = new DenialRepository(custName);

            XmlDocument xmlDoc = new XmlDocument();

            // ULM
            var node_ulm = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(node_ulm);
            XmlElement node = xmlDoc.CreateElement("MESSAGE");
            node.SetAttribute("type", messageType.ToString());
            node_ulm.AppendChild(node);

            // Total count (without records per page limit)
            var node_total = xmlDoc.CreateElement("TOTAL");
            // The invariant culture keeps the count free of culture-specific formatting.
            node_total.InnerText = Convert.ToString(total, CultureInfo.InvariantCulture);
            node_ulm.AppendChild(node_total);

            // denials list:
            XmlElement node_products = xmlDoc.CreateElement("DENIALS");
            node_ulm.AppendChild(node_products);
            // A null or empty list still produces an empty DENIALS element after TOTAL.
            if (responses != null && responses.Count > 0)
            {

                foreach (Denial denial in responses)
                {
                    node = xmlDoc.CreateElement("DENIAL");
                    node.SetAttribute("id", denial.DenialID.ToString());
                    // user_name, email and the server description dereference DenialUser and
                    // LicenseServer directly, so each denial needs both loaded.
                    node.SetAttribute("user_name", denial.DenialUser.UserName);
                    node.SetAttribute("user_group", denial.DenialUserGroup?.GroupName); // no group: the placeholder group 0 reads as null (DenialMap)
                    node.SetAttribute("workstation", denial.WorkstationName);
                    node.SetAttribute("denial_time", ConvertDateTimeFromUTCToSystemTimeZone(denial.ActionTimeUtc, display));
                    node.SetAttribute("server", denial.LicenseServer.Description);
                    node.SetAttribute("feature", denial.FeatureName);
                    node.SetAttribute("vendor", denial.Vendor);
                    node.SetAttribute("host_name", denial.LMHostName);
                    node.SetAttribute("port", denial.LMPortNumber.ToString());
                    node.SetAttribute("major_err", denial.DenialMajorErr.ToString());
                    node.SetAttribute("minor_err", denial.DenialMinorErr.ToString());
                    node.SetAttribute("err_msg", denial.DenialErrorMsg);
                    // CSV output writes the category enum name passed through SpaceCamelCase;
                    // every other format writes the numeric enum value for the client to map.
                    node.SetAttribute("category", display.XslFormat == "csv" ? denial.DenialCategory.ToString().SpaceCamelCase() : ((int)denial.DenialCategory).ToString());
                    node.SetAttribute("num_of_licenses", denial.NumOfLicenses.ToString());

                    // Names are trimmed when present; a null user or name gives an empty string.
                    if (denial.DenialUser?.FirstName != null)
                        node.SetAttribute("firstname", denial.DenialUser.FirstName.Trim());
                    else
                        node.SetAttribute("firstname", "");

                    if (denial.DenialUser?.LastName != null)
                        node.SetAttribute("lastname", denial.DenialUser.LastName.Trim());
                    else
                        node.SetAttribute("lastname", "");

                    node.SetAttribute("email", denial.DenialUser.Email);
                    // includes_series is always written as "0" for every denial.
                    node.SetAttribute("includes_series", "0");
                    // A null LicenseType becomes an empty string instead of the text of its
                    // ToString.
                    node.SetAttribute("license_type", denial.LicenseType != null ? denial.LicenseType.ToString() : "");
                    node.SetAttribute("additional_key", denial.AdditionalKey ?? string.Empty);
                    // is_pending is "True" only when pendingIds is given and contains this
                    // denial's id; a null list gives "False" for every row.
                    node.SetAttribute("is_pending", (pendingIds?.Contains(denial.DenialID) ?? false).ToString());
                    node.SetAttribute("version", denial.Version);
                    node_products.AppendChild(node);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the ADUserDetailsResponse with the XmlUlmContext helper instead of a raw
        /// XmlDocument, adding one named param per directory field. A null user returns an error
        /// context reading "User doesn't exist".
        /// </summary>
        public static XmlUlmContext BuildADUserDetailsMessage(UserHeader userHeader)
        {
            if (userHeader == null)
            {
                return BuildErrorMessageContext("User doesn't exist");
            }

            XmlUlmContext result = new XmlUlmContext();
            // AddMessage returns the message node, and every following AddParam attaches to that
            // node rather than to the root.
            var node_ulm = result.Ulm.AddMessage(MessageTypes.ADUserDetailsResponse);

            node_ulm.AddParam("department", userHeader.Department);
            node_ulm.AddParam("description", userHeader.Description);
            node_ulm.AddParam("displayname", userHeader.DisplayName);
            node_ulm.AddParam("office", userHeader.Office);
            node_ulm.AddParam("telephonenumber", userHeader.PhoneNumber);
            node_ulm.AddParam("title", userHeader.Title);
            node_ulm.AddParam("email", userHeader.Email);
            node_ulm.AddParam("username", userHeader.UserName);
            node_ulm.AddParam("firstname", userHeader.FirstName);
            node_ulm.AddParam("lastname", userHeader.LastName);

            return result;
        }
    }
}
