/*
 * Turns an incoming request document into typed request objects for usage, closed-process, denial,
 * package, server, vendor and manifest queries, and converts client-supplied times to UTC. Every
 * extractor reads the same parsed document in _xmlDoc and first checks _typeOfMessage, so both
 * must already be set before any of these methods is called. When the message type does not match,
 * some extractors return an empty request object and others return null or an empty string. Time
 * values go through the ConvertDateTimeFromUserTimeZoneToUTC overloads, and the instance overloads
 * take the time zone from ReqHeader.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Xml;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Resources;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using log4net;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.Enums;
using NHibernate.Criterion;
using BravaTia.Shared.VO;
using BravaTia.Server.VO;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using Newtonsoft.Json;
using BravaTia.Server.Services;
using BravaTia.Shared.Public.Enums;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// Builds the filter for the five usage message types by reading optional PARAM text nodes
        /// and FEATURE/PRODUCT elements under /ULM/PARAMETERS. A filter that is absent leaves its
        /// property at the value the constructor gave it, and for any other message type the object
        /// comes back unfilled.
        /// </summary>
        public UserUsageRequest GetUserUsageRequest()
        {
            UserUsageRequest req = new UserUsageRequest();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USER_USAGE ||
                _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_AGGREGATE_USER_USAGE ||
                _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USER_USAGE_LIMITED ||
                _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USERS_USAGE_SUMMARY ||
                _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USERS_USAGE_STATS)

            {
                // Paging is copied only inside the type check here, whereas GetDenialsRequest
                // copies it before its check.
                req.BaseInfo.PagingData = this.Paging;
            
                XmlNode xmlNodeServer = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='server']/text()");
                // A value that is only blanks counts as absent. When it is kept, it is stored
                // untrimmed, so " srv1" keeps its leading space.
                if (xmlNodeServer != null && xmlNodeServer.Value.Trim() != string.Empty)
                {
                    req.ServerName = xmlNodeServer.Value;
                }

                XmlNode xmlNodeVendor = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='vendor']/text()");
                if (xmlNodeVendor != null && xmlNodeVendor.Value.Trim() != string.Empty)
                {
                    req.Vendor = xmlNodeVendor.Value;
                }

                // Each 'username' parameter is read as a numeric user ID. For example "42" adds
                // 42, while a name such as "jdoe" makes Convert.ToInt32 throw a FormatException,
                // which escapes this method.
                XmlNodeList xmlNodelstUserIDs = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='username']/text()");
                if (xmlNodelstUserIDs != null && xmlNodelstUserIDs.Count > 0)
                {
                    // The list is created only when at least one node matched, so a request with
                    // no usernames keeps UserIDs at its default rather than getting an empty list.
                    req.UserIDs = new List<int>();
                    foreach (XmlNode xmlNode in xmlNodelstUserIDs)
                    {
                        req.UserIDs.Add(Convert.ToInt32(xmlNode.Value));
                    }
                }

                XmlNodeList xmlNodelstWorkstations = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='workstation']/text()");
                if (xmlNodelstWorkstations != null && xmlNodelstWorkstations.Count > 0)
                {
                    req.Workstations = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelstWorkstations)
                    {
                        // Blank workstation entries are skipped and the rest are trimmed, so "
                        // WS-01 " is stored as "WS-01".
                        if (!String.IsNullOrWhiteSpace(xmlNode?.Value))
                        {
                            req.Workstations.Add(xmlNode.Value.Trim());
                        }
                    }
                }

                // Excluded workstations follow the same blank-skip and trim rule as included ones,
                // but go into a separate list.
                XmlNodeList xmlNodelstExcludedWorkstations = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='excl_workstation']/text()");
                if (xmlNodelstExcludedWorkstations != null && xmlNodelstExcludedWorkstations.Count > 0)
                {
                    req.ExcludedWorkstations = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelstExcludedWorkstations)
                    {
                        if (!String.IsNullOrWhiteSpace(xmlNode?.Value))
                        {
                            req.ExcludedWorkstations.Add(xmlNode.Value.Trim());
                        }
                    }
                }

                // FEATURE elements carry their data in attributes, not in text. Only the name
                // attribute is required, and an element without a non-blank name is skipped
                // silently.
                XmlNodeList xmlNodelstFeatures = _xmlDoc.SelectNodes("/ULM/PARAMETERS/FEATURE");
                if (xmlNodelstFeatures != null && xmlNodelstFeatures.Count > 0)
                {
                    req.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode xmlNode in xmlNodelstFeatures)
                    {
                        XmlAttribute serv = xmlNode.Attributes["server"];
                        XmlAttribute vendor = xmlNode.Attributes["vendor"];
                        XmlAttribute feat = xmlNode.Attributes["name"];
                        XmlAttribute vers = xmlNode.Attributes["version"];
                        // ParseLicenseTypeAttribute is given the whole element and the attribute
                        // name, and its result is stored unchanged on the entry.
                        LicenseTypes? licenseType = ParseLicenseTypeAttribute(xmlNode, "license_type");
                        XmlAttribute additionalKey = xmlNode.Attributes["additional_key"];
                        
                        if (feat != null && feat.Value.Trim() != string.Empty)
                        {
                            // Server and Vendor become null when their attribute is missing,
                            // Version becomes "", and only AdditionalKey is trimmed. The other
                            // values keep any surrounding spaces they were sent with.
                            req.Features.Add(new FeatureVendorServer
                            {
                                Server = serv?.Value,
                                Vendor = vendor?.Value,
                                Feature = feat.Value,
                                Version = vers != null ? vers.Value : "",
                                LicenseType = licenseType,
                                AdditionalKey = additionalKey?.Value.Trim()
                            });
                        }
                    }
                }

                // PRODUCT elements are read with exactly the same attribute rules as FEATURE
                // elements, but fill the separate Products list.
                XmlNodeList xmlNodelstProducts = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PRODUCT");
                if (xmlNodelstProducts != null && xmlNodelstProducts.Count > 0)
                {
                    req.Products = new List<FeatureVendorServer>();
                    foreach (XmlNode xmlNode in xmlNodelstProducts)
                    {
                        XmlAttribute serv = xmlNode.Attributes["server"];
                        XmlAttribute vendor = xmlNode.Attributes["vendor"];
                        XmlAttribute feat = xmlNode.Attributes["name"];
                        XmlAttribute vers = xmlNode.Attributes["version"];
                        LicenseTypes? licenseType = ParseLicenseTypeAttribute(xmlNode, "license_type");
                        XmlAttribute additionalKey = xmlNode.Attributes["additional_key"];

                        if (feat != null && feat.Value.Trim() != string.Empty)
                        {
                            req.Products.Add(new FeatureVendorServer
                            {
                                Server = serv?.Value,
                                Vendor = vendor?.Value,
                                Feature = feat.Value,
                                Version = vers != null ? vers.Value : "",
                                LicenseType = licenseType,
                                AdditionalKey = additionalKey?.Value.Trim()
                            });
                        }
                    }
                }

                // Group IDs use the 'groupid' parameter name. A non-numeric value throws, the same
                // as for user IDs.
                XmlNodeList xmlNodelstGroupIDs = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='groupid']/text()");
                if (xmlNodelstGroupIDs != null && xmlNodelstGroupIDs.Count > 0)
                {
                    req.GroupIDs = new List<int>();
                    foreach (XmlNode xmlNode in xmlNodelstGroupIDs)
                    {
                        req.GroupIDs.Add(Convert.ToInt32(xmlNode.Value));
                    }
                }

                XmlNode xmlConsiderNestedGroups = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='consider_nested_groups']/text()");
                if (xmlConsiderNestedGroups != null && xmlConsiderNestedGroups.Value != null)
                {
                    // The comparison is case-insensitive because of ToLower. "True" and "TRUE"
                    // give true, while "yes" or "1" give false rather than an error.
                    req.ConsiderNestedGroups = xmlConsiderNestedGroups.Value.ToLower() == "true";
                }

                // Project IDs must be numeric, and each matching node adds one entry in document
                // order.
                XmlNodeList xmlNodelstProjectIDs = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='projectid']/text()");
                if (xmlNodelstProjectIDs != null && xmlNodelstProjectIDs.Count > 0)
                {
                    req.ProjectIDs = new List<int>();
                    foreach (XmlNode xmlNode in xmlNodelstProjectIDs)
                    {
                        req.ProjectIDs.Add(Convert.ToInt32(xmlNode.Value));
                    }
                }

                XmlNode xmlStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (xmlStartTime != null && xmlStartTime.Value.Trim() != string.Empty)
                {
                    // Both forms are kept. StartTime holds the value as the client sent it in its
                    // own zone, and StartTimeUTC holds it converted with the zone from ReqHeader.
                    // For a client at UTC+2, 10:00 local becomes 08:00 UTC.
                    req.StartTime = new SlimDateTime(xmlStartTime.Value.Trim());
                    req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);
                }

                XmlNode xmlEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (xmlEndTime != null && xmlEndTime.Value.Trim() != string.Empty)
                {
                    // The end time is handled exactly like the start time, and the two are not
                    // checked against each other. An end earlier than the start is passed through
                    // unchanged.
                    req.EndTime = new SlimDateTime(xmlEndTime.Value.Trim());
                    req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);
                }

                XmlNode xmlConsiderWorkHours = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='consider_working_hours']/text()");
                // Unlike consider_nested_groups, only the node is null-checked here, and any text
                // other than a case-insensitive "true" sets false.
                if (xmlConsiderWorkHours != null)
                {
                    req.ConsiderWorkHours = xmlConsiderWorkHours.Value.ToLower() == "true";
                }

                // When include_current is present it always sets IncludeCurrentUsage: "true" in
                // any case gives true, and anything else gives false.
                XmlNode xmlIncludeCurrent = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='include_current']/text()");
                if (xmlIncludeCurrent != null)
                {
                    req.IncludeCurrentUsage = xmlIncludeCurrent.Value.ToLower() == "true";
                }

                // group_by is read only for the limited, summary and stats variants. For
                // GET_USER_USAGE and GET_AGGREGATE_USER_USAGE it is ignored even when sent.
                if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USER_USAGE_LIMITED ||
                    _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USERS_USAGE_SUMMARY ||
                    _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_USERS_USAGE_STATS)
                {
                    XmlNode xmlGroupBy = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='group_by']/text()");
                    // The emptiness test is not trimmed here, so a value of spaces is stored as
                    // the grouping.
                    if (xmlGroupBy != null && xmlGroupBy.Value != string.Empty)
                    {
                        req.GroupBy = xmlGroupBy.Value;
                    }
                }

                // License type filters come from LICENSE_TYPE elements through ParseLicenseTypes,
                // and the result is assigned whether or not any were sent.
                req.LicenseTypes = ParseLicenseTypes("/ULM/PARAMETERS/LICENSE_TYPE");

                // ADDITIONAL_KEY elements are read by their full inner text, trimmed. Blank
                // entries are dropped, but the list still exists once any element is present.
                var xmlAdditionalKey = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (xmlAdditionalKey != null && xmlAdditionalKey.Count > 0)
                {
                    req.AdditionalKey = new List<string>();
                    foreach (XmlNode xmlNode in xmlAdditionalKey)
                    {
                        if (!string.IsNullOrWhiteSpace(xmlNode.InnerText.Trim()))
                        {
                            req.AdditionalKey.Add(xmlNode.InnerText.Trim());
                        }
                    }
                }
            }
            return req;
        }

        /// <summary>
        /// Converting a date time string to UTC time from the user's time zone
        /// </summary>
        /// <param name="dtString">a date time string within the converted zone</param>
        /// <returns></returns>
        public DateTime ConvertDateTimeFromUserTimeZoneToUTC(string dtString)
        {
            // Parses the string into a SlimDateTime and then applies the zone of this request's
            // header.
            return ConvertDateTimeFromUserTimeZoneToUTC(new SlimDateTime(dtString));
        }

        /// <summary>
        /// Converting a date time to UTC time from specific time zone
        /// </summary>
        /// <param name="dtString">a date time string within the converted zone</param>
        /// <param name="rh">the request header that holds the time zone value</param>
        /// <returns></returns>
        public static DateTime ConvertDateTimeFromUserTimeZoneToUTC(string dtString, RequestHeader rh)
        {
            // The static form lets callers convert with any request header, not only the one held
            // by this analyzer.
            return ConvertDateTimeFromUserTimeZoneToUTC(new SlimDateTime(dtString), rh);
        }

        /// <summary>
        /// Converting a date time to UTC time from specific time zone
        /// </summary>
        /// <param name="dt">a date time to convert</param>
        /// <param name="rh">the request header that holds the time zone value</param>
        /// <returns></returns>
        public static DateTime ConvertDateTimeFromUserTimeZoneToUTC(DateTime dt, RequestHeader rh)
        {
            // The result comes from TimeZoneInfo.ConvertTimeToUtc, so the Kind of dt matters. An
            // Unspecified time is read as a time in myZone. A Local or Utc time whose Kind does
            // not match myZone throws an ArgumentException. A local time that falls in a skipped
            // daylight-saving hour of that zone also throws.
            TimeZoneInfo myZone = rh.TimeZoneData;

            return TimeZoneInfo.ConvertTimeToUtc(dt, myZone);
        }

        /// <summary>
        /// Converting a date time to UTC time from specific time zone
        /// </summary>
        /// <param name="dt">a date time to convert</param>
        /// <returns></returns>
        public DateTime ConvertDateTimeFromUserTimeZoneToUTC(DateTime dt)
        {
            // Uses ReqHeader, so the analyzer's header must be set before this is called.
            return ConvertDateTimeFromUserTimeZoneToUTC(dt, this.ReqHeader);
        }

        /// <summary>
        /// Converting a date time to UTC time from specific time zone
        /// </summary>
        /// <param name="sdt">a slim date time to convert</param>
        /// <param name="rh">the request header that holds the time zone value</param>
        /// <returns></returns>
        public static DateTime ConvertDateTimeFromUserTimeZoneToUTC(SlimDateTime sdt, RequestHeader rh)
        {
            // A null SlimDateTime gives default(DateTime), which is 0001-01-01 00:00, instead of
            // throwing. Callers therefore cannot tell "no time" from that date.
            DateTime ret = new DateTime();
            if (sdt != null)
            {
                ret = ConvertDateTimeFromUserTimeZoneToUTC(sdt.DateTime, rh);
            }
            return ret;
        }

        /// <summary>
        /// Converting a date time to UTC time from specific time zone
        /// </summary>
        /// <param name="sdt">a slim date time to convert</param>
        /// <returns></returns>
        public DateTime ConvertDateTimeFromUserTimeZoneToUTC(SlimDateTime sdt)
        {
            // Combines the null-tolerant SlimDateTime conversion with the zone from this
            // analyzer's ReqHeader.
            return ConvertDateTimeFromUserTimeZoneToUTC(sdt, this.ReqHeader);
        }

        /// <summary>
        /// Retrieve information about the client closed processes request
        /// </summary>
        /// <returns>The request hold data like usernames, workstations, families that were sent by client.</returns>
        public ClosedProcessesRequest GetClosedProcessesRequest()
        {
            // For any message type other than GET_CLOSED_PROCESSES, this returns a new request
            // with nothing filled, not even Paging.
            ClosedProcessesRequest req = new ClosedProcessesRequest();

            //GET_CLOSED_PROCESSES
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_CLOSED_PROCESSES)
            {
                req.Paging = this.Paging;

                XmlNodeList xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='username']/text()");
                //make sure that there is at least one username
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    // Usernames and workstations are stored exactly as sent, with no trimming or
                    // blank filtering, unlike families below.
                    req.UserNames = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        req.UserNames.Add(xmlNode.Value);
                    }
                }

                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='workstation']/text()");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.Workstations = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        req.Workstations.Add(xmlNode.Value);
                    }
                }

                // token_flex must be read before the times, because IsTokenFlex decides how
                // start_time and end_time are interpreted further down.
                XmlNode xmlTokenFlex = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='token_flex']/text()");
                if (xmlTokenFlex != null && xmlTokenFlex.Value.Trim() != string.Empty)
                {
                    // bool.Parse accepts only "true" or "false" in any case, with surrounding
                    // spaces removed first. A value such as "1" throws a FormatException out of
                    // this method.
                    req.IsTokenFlex = bool.Parse(xmlTokenFlex.Value.Trim());
                }

                XmlNode xmlIsChart = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='is_chart']/text()");
                if (xmlIsChart != null && xmlIsChart.Value.Trim() != string.Empty)
                {
                    // is_chart uses the same strict bool.Parse rule as token_flex.
                    req.IsChart = bool.Parse(xmlIsChart.Value.Trim());
                }

                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='family']/text()");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.Families = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        // Family values are trimmed, but blank ones are not skipped, so an entry
                        // of spaces adds an empty string.
                        req.Families.Add(xmlNode.Value.Trim());
                    }
                }

                XmlNode xmlStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");


                if (xmlStartTime != null && xmlStartTime.Value.Trim() != string.Empty)
                {
                    // In token-flex mode the date is widened to the start of its day, read
                    // straight from SlimDateTime's StartOfDayDateTime, with no time zone
                    // conversion. Otherwise the value is converted from the user's zone to UTC.
                    if (req.IsTokenFlex)
                    {
                        req.StartTimeUTC = new SlimDateTime(xmlStartTime.Value.Trim()).StartOfDayDateTime;
                    }
                    else

                    {
                        req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlStartTime.Value.Trim());
                    }
                }

                XmlNode xmlEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (xmlEndTime != null && xmlEndTime.Value.Trim() != string.Empty)
                {
                    // The end time mirrors the start. Token-flex mode uses EndOfDayDateTime
                    // unconverted, and any other mode converts from the user's zone.
                    if (req.IsTokenFlex)
                    {
                        req.EndTimeUTC = new SlimDateTime(xmlEndTime.Value.Trim()).EndOfDayDateTime;
                    }
                    else

                    {
                        req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlEndTime.Value.Trim());
                    }
                }
            }

            return req;
        }

        /// <summary>
        /// Retrieve information about the client denials request
        /// </summary>
        /// <returns>The request hold data like usernames, workstations, families that were sent by client.</returns>
        public DenialsRequest GetDenialsRequest()
        {
            DenialsRequest req = new DenialsRequest();
            // Paging is assigned before the message type check, so even a non-matching request
            // carries the paging data.
            req.BaseInfo.PagingData = this.Paging;

            //GET_DENIALS_REQUEST
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_DENIALS_REQUEST)
            {
                // Usernames here are kept as strings, not converted to IDs as in the usage
                // request, and they are not trimmed.
                XmlNodeList xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='username']/text()");
                //make sure that there is at least one username
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.UserNames = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        req.UserNames.Add(xmlNode.Value);
                    }
                }

                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='workstation']/text()");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.Workstations = new List<string>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        req.Workstations.Add(xmlNode.Value);
                    }
                }

                // Denial features trim every attribute value, unlike the usage features. A feature
                // whose name is missing or blank is skipped.
                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/FEATURE");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        XmlAttribute feat = xmlNode.Attributes["name"];
                        XmlAttribute vers = xmlNode.Attributes["version"];
                        LicenseTypes? licenseType = ParseLicenseTypeAttribute(xmlNode, "license_type");

                        XmlAttribute serv = xmlNode.Attributes["server"];
                        XmlAttribute vendor = xmlNode.Attributes["vendor"];
                        if (feat != null && feat.Value.Trim() != string.Empty)
                        {
                            req.Features.Add(new FeatureVendorServer
                            {
                                Server = serv != null ? serv.Value.Trim() : null,
                                Vendor = vendor != null ? vendor.Value.Trim() : null,
                                Feature = feat.Value.Trim(),
                                Version = vers != null ? vers.Value.Trim() : "",
                                LicenseType = licenseType
                            });
                        }
                    }
                }

                // Group IDs come from the 'group' parameter here, not 'groupid'. Blank values are
                // skipped, and the rest are trimmed and must be numeric or Convert.ToInt32 throws.
                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='group']/text()");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    req.GroupIDS = new List<int>();
                    foreach (XmlNode xmlNode in xmlNodelst)
                    {
                        if (!String.IsNullOrWhiteSpace(xmlNode.Value))
                        {
                            req.GroupIDS.Add(Convert.ToInt32(xmlNode.Value.Trim()));
                        }
                    }
                }

                // Server and vendor are taken whenever a text node exists, with no blank check or
                // trimming.
                XmlNode xmlNodeServer = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='server']/text()");
                if (xmlNodeServer != null)
                {
                    req.ServerName = xmlNodeServer.Value;
                }

                XmlNode xmlNodeVendor = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='vendor']/text()");
                if (xmlNodeVendor != null)
                {
                    req.Vendor = xmlNodeVendor.Value;
                }

                XmlNode xmlStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (xmlStartTime != null && xmlStartTime.Value.Trim() != string.Empty)
                {
                    // Start and end times are always converted from the user's zone with
                    // ReqHeader. There is no token-flex branch here.
                    req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlStartTime.Value.Trim());
                }

                XmlNode xmlEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (xmlEndTime != null && xmlEndTime.Value.Trim() != string.Empty)
                {
                    req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlEndTime.Value.Trim());
                }

                XmlNode xmlNodeErrorSearch = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='error_search']/text()");
                if (xmlNodeErrorSearch != null && xmlNodeErrorSearch.Value.Trim() != string.Empty)
                {
                    // The error search text is trimmed and kept only when something remains after
                    // trimming.
                    req.SearchByError = xmlNodeErrorSearch.Value.Trim();
                }

                xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/CATEGORY");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    // The try block wraps the whole loop, so one bad CATEGORY stops parsing at
                    // that entry. Categories parsed before it stay in the list, the rest are
                    // dropped, and a warning is logged instead of failing the request.
                    try
                    {
                        req.DenialCategories = new List<BravaTia.Shared.Public.Enums.DenialCategory>();
                        foreach (XmlNode xmlNode in xmlNodelst)
                        {
                            // Enum.Parse is case-sensitive in this form, so the text must match
                            // the member name exactly. A numeric string is also accepted and cast,
                            // even if no member has that value.
                            req.DenialCategories.Add((BravaTia.Shared.Public.Enums.DenialCategory)Enum.Parse(typeof(BravaTia.Shared.Public.Enums.DenialCategory), xmlNode.InnerText.Trim()));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Failed parsing the categories GetDenialsRequest, message: " + ex);
                    }
                }

                // Absent or blank true_denials_only leaves this default in place.
                req.GetTrueDenialsOnly = true; // default value is true;
                XmlNode xmlNodeTrueDenialsOnly = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='true_denials_only']/text()");
                if (xmlNodeTrueDenialsOnly != null && xmlNodeTrueDenialsOnly.Value.Trim() != string.Empty)
                {
                    // Only the exact text "1" turns the flag on. "0", "true" or any other value
                    // turn it off.
                    req.GetTrueDenialsOnly = (xmlNodeTrueDenialsOnly.Value.Trim() == "1");
                }

                req.LicenseTypes = ParseLicenseTypes("/ULM/PARAMETERS/LICENSE_TYPE");

                // Additional keys follow the same rule as in the usage request: whole inner text
                // trimmed, blanks dropped.
                var xmlAdditionalKey = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (xmlAdditionalKey != null && xmlAdditionalKey.Count > 0)
                {
                    req.AdditionalKey = new List<string>();
                    foreach (XmlNode xmlNode in xmlAdditionalKey)
                    {
                        if (!string.IsNullOrWhiteSpace(xmlNode.InnerText.Trim()))
                        {
                            req.AdditionalKey.Add(xmlNode.InnerText.Trim());
                        }
                    }
                }
            }

            return req;
        }

        /// <summary>
        /// Reads the single numeric 'id' for a denial series. For other message types, or when the
        /// id is missing or blank, ID keeps its default.
        /// </summary>
        public DenialSeriesRequest GetDenialSeriesRequest()
        {
            DenialSeriesRequest request = new DenialSeriesRequest();


            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_DENIAL_SERIES_REQUEST)
            {
                XmlNode xmlID = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='id']/text()");
                if (xmlID != null && xmlID.Value.Trim().Length > 0)
                {
                    // int.Parse throws on non-numeric text such as "abc", and that exception
                    // escapes to the caller.
                    request.ID = int.Parse(xmlID.Value.Trim());
                }
            }

            return request;
        }

        /// <summary>
        /// Builds the recent licenses and denials filter: servers, two start times, the
        /// true-denials flag and categories. It carries no paging.
        /// </summary>
        public RecentLicensesDenialsRequest GetRecentLicensesDenialsRequest()
        {
            RecentLicensesDenialsRequest request = new RecentLicensesDenialsRequest();


            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_RECENT_LICENSES_AND_DENIALS_REQUEST)
            {
                // Several 'server' parameters may be sent. Each one is added as-is, with no
                // trimming or blank check.
                XmlNodeList xmlServers = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='server']/text()");
                if (xmlServers != null && xmlServers.Count > 0)
                {
                    request.Servers = new List<string>();
                    foreach (XmlNode xmlNode in xmlServers)
                    {
                        request.Servers.Add(xmlNode.Value);
                    }
                }

                XmlNode xmlStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (xmlStartTime != null && xmlStartTime.Value.Trim() != string.Empty)
                {
                    // start_time and recent_start_time are converted independently with the same
                    // user-zone rule, and no ordering between them is enforced.
                    request.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlStartTime.Value.Trim());
                }

                XmlNode xmlRecentStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='recent_start_time']/text()");
                if (xmlRecentStartTime != null && xmlRecentStartTime.Value.Trim() != string.Empty)
                {
                    request.RecentStartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(xmlRecentStartTime.Value.Trim());
                }

                // The same "1"-only rule as in GetDenialsRequest applies, with true kept when the
                // parameter is absent or blank.
                request.GetTrueDenialsOnly = true; // default value is true;
                XmlNode xmlNodeTrueDenialsOnly = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='true_denials_only']/text()");
                if (xmlNodeTrueDenialsOnly != null && xmlNodeTrueDenialsOnly.Value.Trim() != string.Empty)
                {
                    request.GetTrueDenialsOnly = (xmlNodeTrueDenialsOnly.Value.Trim() == "1");
                }

                var xmlNodelst = _xmlDoc.SelectNodes("/ULM/PARAMETERS/CATEGORY");
                if (xmlNodelst != null && xmlNodelst.Count > 0)
                {
                    // As in GetDenialsRequest, a parse failure keeps the categories read so far
                    // and logs a warning.
                    try
                    {
                        request.DenialCategories = new List<BravaTia.Shared.Public.Enums.DenialCategory>();
                        foreach (XmlNode xmlNode in xmlNodelst)
                        {
                            request.DenialCategories.Add((BravaTia.Shared.Public.Enums.DenialCategory)Enum.Parse(typeof(BravaTia.Shared.Public.Enums.DenialCategory), xmlNode.InnerText.Trim()));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Failed parsing the categories GetDenialsRequest, message: " + ex);
                    }
                }
            }

            return request;
        }


        /// <summary>
        /// Extract the processes closing info from a message
        /// </summary>
        /// <returns>A list of closed processes info</returns>
        public List<Closure> GetSuspendedProcesses()
        {
            // Returns null, not an empty list, when the message type differs or the message
            // contains no PROCESS elements.
            List<Closure> suspendedClosures = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.SUSPEND_PROCESSES)
            {
                XmlNodeList procsToKill = _xmlDoc.SelectNodes("//ULM/MESSAGE/PROCESS");
                if (procsToKill != null && procsToKill.Count > 0)
                {
                    string hostname = "";
                    User closingUser = null;
                    // Sender details are read once and shared by every closure. When SENDER is
                    // absent, each closure gets an empty workstation and a null closing user.
                    XmlNode senderNode = _xmlDoc.SelectSingleNode("//ULM/SENDER");
                    if (senderNode != null)
                    {
                        // Both hostname and username attributes are required once SENDER exists,
                        // and a missing one makes .Value throw a NullReferenceException.
                        hostname = senderNode.Attributes["hostname"].Value;
                        // One User instance is created and the same reference is assigned to every
                        // closure in the list.
                        closingUser = new User(senderNode.Attributes["username"].Value, EntityCreationSource.Unknown);
                    }

                    suspendedClosures = new List<Closure>();
                    foreach (XmlNode procToKill in procsToKill)
                    {
                        Closure suspendedProc = new Closure();
                        // The id, name and suspend_time_utc attributes are all required on each
                        // PROCESS. The id must be an integer.
                        suspendedProc.ProcessID = Convert.ToInt32(procToKill.Attributes["id"].Value);
                        suspendedProc.ProcessName = procToKill.Attributes["name"].Value;
                        // The time is a number parsed with the invariant format, so "43831.5"
                        // reads the same on a server whose culture uses a decimal comma.
                        // Tools.Num2Date then turns it into a date.
                        suspendedProc.ClosingTimeUTC = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(procToKill.Attributes["suspend_time_utc"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat), true);
                        suspendedProc.Workstation = hostname;
                        suspendedProc.ClosingUser = closingUser;
                        // Every suspended process gets this fixed reason text instead of one read
                        // from the message.
                        suspendedProc.Reason = "BravaTia Suspend";
                        suspendedClosures.Add(suspendedProc);
                    }
                }
            }
            return suspendedClosures;
        }


        /// <summary>
        /// Extract the process closing info from a message
        /// </summary>
        /// <returns>A closed process object</returns>
        public Closure GetClosedProcess()
        {
            // Handles three message types with the same layout and returns null for any other
            // type.
            Closure closeProcess = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.CLOSED_PROCESS || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.PROCESSES_SUSPENDED
                || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.AgentLicenseReleased) // as AgentsListener.ProcessLicenseReleasedRequest hands it
            {
                closeProcess = new Closure();
                // The PARAM lookups below start with "//", so XPath searches from the document
                // root whatever node they are called on. messageNode must still exist, or calling
                // SelectSingleNode on null throws.
                XmlNode messageNode = _xmlDoc.SelectSingleNode("//ULM/MESSAGE");
                string vendor = "";
                XmlNode node = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='vendor']");
                if (node != null)
                {
                    vendor = node.InnerText;
                }
                closeProcess.Vendor = vendor;

                node = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='docpath']");
                if (node != null)
                {
                    // Document paths longer than 255 characters are cut to their first 255. A
                    // 300-character path keeps characters 0 to 254.
                    closeProcess.DocumentName = node.InnerText.Length > 255 ? node.InnerText.Substring(0, 255) : node.InnerText;
                }

                node = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='reason']");
                if (node != null)
                {
                    // The reason text is matched to a ShutdownReasons member ignoring case, then
                    // stored as that member's Description(). An unknown reason throws an
                    // ArgumentException out of this method.
                    BravaTia.Shared.Enums.ShutdownReasons reason = (BravaTia.Shared.Enums.ShutdownReasons)
                        Enum.Parse(typeof(BravaTia.Shared.Enums.ShutdownReasons), node.InnerText, true);
                    closeProcess.Reason = reason.Description();
                }

                node = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='closingtime']");
                // Without a closingtime parameter the value stays at SqlDateTime.MinValue,
                // 1753-01-01, which lies inside the SQL Server datetime range, unlike
                // default(DateTime).
                DateTime closingTimeUtc = (DateTime)SqlDateTime.MinValue;
                if (node != null)
                {
                    // Here the closing time is parsed with the invariant number format, like
                    // suspend_time_utc above, so a decimal point is read the same whatever the
                    // server culture is.
                    closingTimeUtc = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(node.InnerText, System.Globalization.CultureInfo.InvariantCulture.NumberFormat), true);
                }
                closeProcess.ClosingTimeUTC = closingTimeUtc;

                string productList = "";
                node = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='releasedproducts']");
                if (node != null)
                {
                    productList = node.InnerText;
                }
                // The released products list is stored as one raw string. An empty string means
                // the parameter was absent.
                closeProcess.ProductsList = productList;

                // -1 marks a closure whose message had no SENDER. When SENDER exists its
                // process_id attribute is required and must be an integer.
                int processID = -1;
                XmlNode senderNode = _xmlDoc.SelectSingleNode("//ULM/SENDER");
                if (senderNode != null)
                {
                    processID = Convert.ToInt32(senderNode.Attributes["process_id"].Value);
                }
                closeProcess.ProcessID = processID;
            }
            return closeProcess;
        }


        /// <summary>
        /// Retrieve information about the client license packages to retrieve
        /// </summary>
        /// <returns>The fields values that were sent by client</returns>
        public PackageLicensesRequest GetPackageLicensesRequest()
        {
            // Returns null for any message type other than GET_PACKAGE_LICENSES.
            PackageLicensesRequest ret = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_PACKAGE_LICENSES)
            {
                // These PARAM lookups select the element itself and read InnerText, not a text()
                // node. A present but empty package_no makes Convert.ToInt32 throw a
                // FormatException, while an absent one leaves -1.
                XmlNode xmlNodePackageNo = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='package_no']");
                int packageNo = -1;
                if (xmlNodePackageNo != null)
                {
                    packageNo = Convert.ToInt32(xmlNodePackageNo.InnerText);
                }


                bool includeObsolete = false;
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='include_obsolete']");
                // include_obsolete stays false when absent or blank. Otherwise strict
                // Boolean.Parse applies, so "1" throws.
                if(node != null && !string.IsNullOrEmpty(node.InnerText.Trim()))
                {
                    includeObsolete = Boolean.Parse(node.InnerText.Trim());
                }
                ret = new PackageLicensesRequest(packageNo, includeObsolete);
            }

            return ret;
        }

        /// <summary>
        /// Retrieve information about the client get license servers request
        /// </summary>
        /// <returns>The request hold data like whether to include disabled servers in the request</returns>
        public GetLicenseServersRequest GetLicenseServersRequest()
        {
            // A new request is built only for GET_LICENSE_SERVERS, and null is returned for every
            // other message type.
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_LICENSE_SERVERS)
            {
                GetLicenseServersRequest req = new GetLicenseServersRequest();

                // Options here are PARAM elements under MESSAGE matched by their 'type' attribute,
                // not PARAMETERS entries matched by 'name'.
                XmlNode xmlIncludeDisabled = _xmlDoc.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='include_disabled']");

                if (xmlIncludeDisabled != null)
                {
                    bool includeDisabled;
                    // TryParse makes a malformed value such as "yes" ignored, leaving the
                    // request's default instead of throwing.
                    if (bool.TryParse(xmlIncludeDisabled.InnerText, out includeDisabled))
                    {
                        req.IncludeDisabled = includeDisabled;
                    }
                }

                XmlNode xmlIncludeDeleted = _xmlDoc.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='include_deleted']");

                if (xmlIncludeDeleted != null)
                {
                    bool includeDeleted;
                    if (bool.TryParse(xmlIncludeDeleted.InnerText, out includeDeleted))
                    {
                        req.IncludeDisabled = includeDeleted;
                    }
                }

                return req;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Extract the log user login user name from a message
        /// </summary>
        /// <returns>user login name</returns>
        public string GetADUserName()
        {
            // Returns an empty string both for other message types and when no username parameter
            // is present.
            string ret = "";
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.CHECK_AD_CREDENTIALS)
            {
                //Extract the ad user name from the message
                XmlNode usernode = _xmlDoc.GetElementsByTagName("MESSAGE")[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='username']");
                if (usernode != null)
                {
                    ret = usernode.InnerText;
                }
            }
            return ret;
        }




        /// <summary>
        /// Retrieve information about the BravaTia modules to download
        /// </summary>
        /// <returns>The fields values that were sent by client</returns>
        public ManifestRequest GetManifestRequest()
        {
            // Only GET_MANIFEST builds a request. The agent version defaults to "" when the
            // agent_msi parameter is missing, and is not trimmed.
            ManifestRequest ret = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_MANIFEST)
            {
                XmlNode xmlNode = _xmlDoc.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='agent_msi']");
                string agentVersion = "";
                if (xmlNode != null)
                {
                    agentVersion = xmlNode.InnerText;
                }

                ret = new ManifestRequest(agentVersion);
            }

            return ret;
        }

        /// <summary>
        /// Sorts PARAM ids into two lists by their show_in_statistics attribute. For other message
        /// types both lists are left as the constructor made them.
        /// </summary>
        public UpdateLicensesShowListRequest GetUpdateLicensesShowListRequest()
        {
            UpdateLicensesShowListRequest req = new UpdateLicensesShowListRequest();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.UPDATE_LICENSES_SHOW_IN_STATISTICS)
            {
                // The first PARAMETERS element must exist, because xmlNodes[0] is dereferenced
                // directly below.
                XmlNodeList xmlNodes = _xmlDoc.GetElementsByTagName("PARAMETERS");

                // The attribute must be exactly 'true' or 'false' in lower case. A PARAM with
                // "True" or no attribute lands in neither list.
                XmlNodeList xmlNodelst = xmlNodes[0].SelectNodes("//ULM/PARAMETERS/PARAM[@show_in_statistics='true']");
                if (xmlNodelst != null)
                {
                    for (int i = 0; i < xmlNodelst.Count; i++)
                    {
                        // Each matching PARAM must carry an id attribute, or .Value throws. The
                        // ids are appended in document order.
                        req.ShowList.Add(xmlNodelst[i].Attributes["id"].Value);
                    }
                }

                xmlNodelst = xmlNodes[0].SelectNodes("//ULM/PARAMETERS/PARAM[@show_in_statistics='false']");
                if (xmlNodelst != null)
                {
                    for (int i = 0; i < xmlNodelst.Count; i++)
                    {
                        req.DoNotShowList.Add(xmlNodelst[i].Attributes["id"].Value);
                    }
                }
            }
            return req;
        }

        public ServersListRequest GetServersListRequest()
        {
            // Both flags start false, so a non-matching message type still returns a request with
            // both filters off.
            bool brokerSamplingOnly = false;
            bool supportDenials = false;

            if(_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_SERVER_LIST)
            {
                XmlNode brokerNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='broker_sampling_only']");
                if (!string.IsNullOrWhiteSpace(brokerNode?.InnerText))
                    bool.TryParse(brokerNode.InnerText.Trim(), out brokerSamplingOnly);

                XmlNode denialsNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='support_denials_only']");
                if (!string.IsNullOrWhiteSpace(denialsNode?.InnerText))
                    bool.TryParse(denialsNode.InnerText.Trim(), out supportDenials);
            }

            // Unlike most extractors here, this one always returns a new object and never null.
            return new ServersListRequest
            {
                BrokerSamplingOnly = brokerSamplingOnly,
                SupportDenialsOnly = supportDenials
            };
        }

        public ServerResponse GetVendorsListRequest()
        {
            // Returns null for any message type other than GET_VENDORS_LIST.
            ServerResponse res = null;
            if(_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GET_VENDORS_LIST)
            {
                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                string server = "";
                // The blank check looks at the text, but the kept value is not trimmed, so " srv1
                // " keeps its spaces.
                if (!string.IsNullOrWhiteSpace(serverNode?.InnerText))
                    server = serverNode.InnerText;

                XmlNode activeOnlyNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='active_only']");
                bool activeOnly = false;
                if (!string.IsNullOrWhiteSpace(activeOnlyNode?.InnerText))
                    bool.TryParse(activeOnlyNode.InnerText, out activeOnly);

                // The server name and active-only flag go to the ServerResponse constructor. An
                // empty server name means none was given.
                res = new ServerResponse(server, activeOnly);
            }
            return res;
        }

        #region helper_functions

        //sub classes
        public class ServersListRequest
        {
            public bool BrokerSamplingOnly { get; set; }
            public bool SupportDenialsOnly { get; set; }
        }
        #endregion
    }
}
