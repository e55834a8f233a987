/*
 * Turns the request XML held in _xmlDoc into typed request objects for alert messages, project and
 * group levels, working hours, and user and group details. Each method first checks _typeOfMessage
 * against the message types it serves. On a mismatch it reads nothing and returns null, an
 * unfilled object, -1 or an empty string, or leaves its argument untouched, so callers must tell
 * these results apart. Start and end times fall back to the SQL Server datetime bounds, or to null
 * for the alert end time. GetUpdateUserDetailsRequest changes a User the caller passes in rather
 * than building one, merging the requested groups into the groups that User already holds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Xml;

using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        #region Get Request Parameters

        /// <summary>
        /// Reads start_time and end_time as numbers, which Num2Date turns into UTC times. A missing
        /// or unparseable value is logged or skipped instead of failing the request.
        /// </summary>
        public AlertSystemMessagesRequest GetAlertSystemMessagesRequest()
        {
            AlertSystemMessagesRequest retval = null;

            // Serves both alert message types, so either type yields the same request shape.
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetAlertSystemMessages || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetAlertSystemMessages2)
            {
                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='start_time']");
                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='end_time']");
                // The smallest value a SQL Server datetime column can hold, so a query built from
                // it has no effective lower limit when no start is given.
                DateTime startUTCTime = (DateTime)SqlDateTime.MinValue;
                if (startTimeNode != null)
                {
                    try
                    {
                        //The input parameter start_time is parsed from the client as local time, so converted ot UTC
                        startUTCTime = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(startTimeNode.InnerText), true);
                        _logger.Debug("Start time (UTC): " + startUTCTime.ToString("G"));
                    }
                    catch
                    {
                        _logger.Warn("Can't format start time: " + startTimeNode.InnerText);
                    }
                }
                // Unlike the start, the end stays null when it is absent or fails to parse, and
                // that null goes unchanged into the request.
                DateTime? endUTCTime = null;
                if (endTimeNode != null)
                {
                    try
                    {
                        //The input parameter end_time is parsed from the client as local time, so converted ot UTC
                        endUTCTime = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(endTimeNode.InnerText), true);
                        // Only reached after a successful parse, so endUTCTime.Value can't be null
                        // here.
                        _logger.Debug("End time (UTC): " + endUTCTime.Value.ToString("G"));
                    }
                    catch
                    {
                        _logger.Warn("Can't format end time: " + endTimeNode.InnerText);
                    }
                }

                retval = new AlertSystemMessagesRequest(startUTCTime, endUTCTime);
            }
            return retval;
        }
        /// <summary>
        /// Paresd request for the messages 67,186. It returns AlertSystemMessagesRequest with the start and end dates.
        /// </summary>
        /// <returns></returns>
        public AlertSystemMessagesRequest GetAlertSystemMessages2Request()
        {
            // Same message types and result shape as GetAlertSystemMessagesRequest. It reads plain
            // text values and converts them with ConvertDateTimeFromUserTimeZoneToUTC instead of
            // parsing numbers, and it has no try/catch, so a bad value goes up to the caller.
            AlertSystemMessagesRequest retval = null;

            //messages 67,186
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetAlertSystemMessages || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetAlertSystemMessages2)
            {
                DateTime startUTCTime = (DateTime)SqlDateTime.MinValue;
                // Selecting text() returns the first text node, so an empty PARAM element gives
                // null and is handled like a missing one. The path starts at the document root ULM
                // only.
                var startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                // A whitespace-only value counts as missing and keeps the SQL minimum.
                if (startTimeNode != null && startTimeNode.Value.Trim() != "")
                {
                    //The input parameter start_time is parsed from the client as local time, so it must be converted ot UTC
                    startUTCTime = this.ConvertDateTimeFromUserTimeZoneToUTC(startTimeNode.Value.Trim());
                }
                DateTime? endUTCTime = null;
                var endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                // As with the start, whitespace or a missing node keeps the end null.
                if (endTimeNode != null && endTimeNode.Value.Trim() != "")
                {
                    //The input parameter end_time is parsed from the client as local time, so it must be converted ot UTC
                    endUTCTime = this.ConvertDateTimeFromUserTimeZoneToUTC(endTimeNode.Value.Trim());
                }

                retval = new AlertSystemMessagesRequest(startUTCTime, endUTCTime);
            }
            return retval;
        }

        /// <summary>
        /// Parses request for getting the project levels for Features, Server, Vendor
        /// </summary>
        /// <returns></returns>
        public ProjectLevelsRequest GetProjectLevelsRequest()
        {
            // Always returns an object, even for another message type. In that case every property
            // keeps its default.
            ProjectLevelsRequest request = new ProjectLevelsRequest();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetProjectLevels)
            {
                XmlNodeList featureNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/FEATURE");
                // Features is only assigned when at least one FEATURE element exists. With none,
                // it keeps whatever default ProjectLevelsRequest gives it.
                if (featureNodeList != null && featureNodeList.Count > 0)
                {
                    request.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode featureNode in featureNodeList)
                    {
                        XmlAttribute feature = featureNode.Attributes["name"];
                        XmlAttribute version = featureNode.Attributes["version"];
                        var license_type = ParseLicenseTypeAttribute(featureNode, "license_type");
                        XmlAttribute server = featureNode.Attributes["server"];
                        XmlAttribute vendor = featureNode.Attributes["vendor"];
                        // A FEATURE without a non-blank name is dropped entirely. A missing server
                        // or vendor becomes null, while a missing version becomes an empty string.
                        if (feature != null && feature.Value.Trim() != "")
                        {
                            request.Features.Add(new FeatureVendorServer()
                            {
                                Server = server != null ? server.Value.Trim() : null,
                                Vendor = vendor != null ? vendor.Value.Trim() : null,
                                Feature = feature.Value.Trim(),
                                Version = version != null ? version.Value.Trim() : "",
                                LicenseType = license_type
                            });
                        }
                    }
                }

                // Server and vendor are taken untrimmed from InnerText, and an empty string stands
                // for absent.
                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                string serverName = "";
                if (serverNode != null)
                {
                    serverName = serverNode.InnerText;
                }
                request.ServerName = serverName;

                XmlNode vendorNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='vendor']");
                string vendorName = "";
                if (vendorNode != null)
                {
                    vendorName = vendorNode.InnerText;
                }
                request.Vendor = vendorName;

                // Defaults span the whole SQL datetime range, so with no times given the request
                // covers all periods.
                DateTime startUTCTime = (DateTime)SqlDateTime.MinValue;
                var startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value.Trim() != "")
                {
                    startUTCTime = this.ConvertDateTimeFromUserTimeZoneToUTC(startTimeNode.Value.Trim());
                }
                request.StartTimeUTC = startUTCTime;

                // Unlike the alert requests, the end here falls back to the SQL maximum rather
                // than null.
                DateTime endUTCTime = (DateTime)SqlDateTime.MaxValue;
                var endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value.Trim() != "")
                {
                    endUTCTime = this.ConvertDateTimeFromUserTimeZoneToUTC(endTimeNode.Value.Trim());
                }
                request.EndTimeUTC = endUTCTime;

                // Every projectid PARAM contributes one ID. For example, two PARAMs with text 3
                // and 8 give ProjectIDS [3, 8]. Empty PARAMs have no text node and are skipped.
                XmlNodeList projectIDNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='projectid']/text()");
                if (projectIDNodeList != null && projectIDNodeList.Count > 0)
                {
                    request.ProjectIDS = new List<int>();
                    foreach (XmlNode projectNode in projectIDNodeList)
                    {
                        // Convert.ToInt32 throws on non-numeric text, which fails the whole parse.
                        request.ProjectIDS.Add(Convert.ToInt32(projectNode.Value));
                    }
                }
                request.LicenseTypes = ParseLicenseTypes("/ULM/PARAMETERS/LICENSE_TYPE");

                // Keys are trimmed and blank ones are dropped. The list is only created when at
                // least one ADDITIONAL_KEY element exists, even if all of them turn out blank.
                XmlNodeList AdditionalKeyList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (AdditionalKeyList != null && AdditionalKeyList.Count > 0)
                {
                    request.AdditionalKey = new List<string>();
                    foreach (XmlNode _node in AdditionalKeyList)
                    {
                        if (!string.IsNullOrWhiteSpace(_node.InnerText.Trim()))
                        {
                            request.AdditionalKey.Add(_node.InnerText.Trim());
                        }
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// Parses request for getting the group levels for Features, Server, Vendor
        /// </summary>
        /// <returns></returns>
        public GroupLevelsRequest GetGroupLevelsRequest()
        {
            // Same parsing as GetProjectLevelsRequest, with groupid in place of projectid and an
            // extra consider_nested_groups flag.
            GroupLevelsRequest request = new GroupLevelsRequest();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetGroupLevels)
            {
                XmlNodeList featureNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/FEATURE");
                if (featureNodeList != null && featureNodeList.Count > 0)
                {
                    request.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode featureNode in featureNodeList)
                    {
                        XmlAttribute feature = featureNode.Attributes["name"];
                        XmlAttribute version = featureNode.Attributes["version"];
                        var license_type = ParseLicenseTypeAttribute(featureNode, "license_type");
                        XmlAttribute server = featureNode.Attributes["server"];
                        XmlAttribute vendor = featureNode.Attributes["vendor"];
                        if (feature != null && feature.Value.Trim() != "")
                        {
                            request.Features.Add(new FeatureVendorServer()
                            {
                                Server = server != null ? server.Value.Trim() : null,
                                Vendor = vendor != null ? vendor.Value.Trim() : null,
                                Feature = feature.Value.Trim(),
                                Version = version != null ? version.Value.Trim() : "",
                                LicenseType = license_type
                            });
                        }
                    }
                }

                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                string serverName = "";
                if (serverNode != null)
                {
                    serverName = serverNode.InnerText;
                }
                request.ServerName = serverName;

                XmlNode vendorNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='vendor']");
                string vendorName = "";
                if (vendorNode != null)
                {
                    vendorName = vendorNode.InnerText;
                }
                request.Vendor = vendorName;

                // Written straight into the request with the full SQL range as default, so the
                // result matches the project-level version.
                request.StartTimeUTC = (DateTime)SqlDateTime.MinValue;
                var startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value.Trim() != "")
                {
                    request.StartTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(startTimeNode.Value.Trim());
                }

                request.EndTimeUTC = (DateTime)SqlDateTime.MaxValue;
                var endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value.Trim() != "")
                {
                    request.EndTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(endTimeNode.Value.Trim());
                }

                // Each groupid PARAM adds one ID, and a non-numeric value throws.
                XmlNodeList groupIDNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='groupid']/text()");
                if (groupIDNodeList != null && groupIDNodeList.Count > 0)
                {
                    request.GroupIDS = new List<int>();
                    foreach (XmlNode groupNode in groupIDNodeList)
                    {
                        request.GroupIDS.Add(Convert.ToInt32(groupNode.Value));
                    }
                }
                request.LicenseTypes = ParseLicenseTypes("/ULM/PARAMETERS/LICENSE_TYPE");

                XmlNodeList AdditionalKeyList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (AdditionalKeyList != null && AdditionalKeyList.Count > 0)
                {
                    request.AdditionalKey = new List<string>();
                    foreach (XmlNode _node in AdditionalKeyList)
                    {
                        if (!string.IsNullOrWhiteSpace(_node.InnerText.Trim()))
                        {
                            request.AdditionalKey.Add(_node.InnerText.Trim());
                        }
                    }
                }

                // Only a case-insensitive "true" sets the flag. Any other text sets it false, and
                // a missing or empty PARAM leaves the default untouched.
                var consider_nested_groupsNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='consider_nested_groups']/text()");
                if (consider_nested_groupsNode != null && consider_nested_groupsNode.Value != null)
                {
                    request.ConsiderNestedGroups = (consider_nested_groupsNode.Value.ToLower() == "true");
                }
            }
            return request;
        }

        /// <summary>
        /// Returns working days and selected first day of week
        /// </summary>
        /// <returns></returns>
        public Tuple<List<JALDERENWeekDay>, DayOfWeek?> GetUpdateWorkingHoursRequest()
        {
            // retval stays null unless both hour bounds parse. firstday is read independently, so
            // the tuple can carry a first day with no working days.
            List<JALDERENWeekDay> retval = null;
            DayOfWeek? firstday = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.UpdateWorkingHours)
            {
                DateTime dtHelper;
                string fromhour = "";
                string tohour = "";
                // These PARAMs sit directly under ULM, not under PARAMETERS as in the other
                // requests.
                XmlNode attrFrom = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='start']/text()");
                // DateTime.TryParse follows the current culture. For example, "2:30 PM" becomes
                // "14:30", and text that doesn't parse leaves fromhour empty.
                if (attrFrom != null && DateTime.TryParse(attrFrom.Value, out dtHelper))
                {
                    fromhour = dtHelper.ToString("HH:mm"); //24 hour format
                }

                XmlNode attrTo = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='end']/text()");
                if (attrTo != null && DateTime.TryParse(attrTo.Value, out dtHelper))
                {
                    tohour = dtHelper.ToString("HH:mm"); //24 hour format
                }

                // Value?.Trim() is compared to "", so whitespace-only text skips the parse.
                var node = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='first_day']/text()");
                if (node != null && node.Value?.Trim() != "")
                {
                    // Enum.Parse accepts either a day name or its number, and throws on anything
                    // else.
                    firstday = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), node.Value.Trim()); //Monday=1
                }

                // Both bounds are needed. If either is empty, no day PARAMs are read at all.
                if (fromhour.Trim() != "" && tohour.Trim() != "")
                {
                    retval = new List<JALDERENWeekDay>();
                    bool isWorkDay;
                    // Each day present in the request adds one entry, in Monday-to-Sunday order,
                    // all sharing the same from and to hours. A missing day is simply left out of
                    // the list.
                    XmlNode nodeMonday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Monday']/text()");
                    if (nodeMonday != null)
                    {
                        // bool.Parse accepts "true" or "false" in any case and throws on other
                        // text, such as "1".
                        isWorkDay = bool.Parse(nodeMonday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Monday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeTuesday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Tuesday']/text()");
                    if (nodeTuesday != null)
                    {
                        isWorkDay = bool.Parse(nodeTuesday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Tuesday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeWednesday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Wednesday']/text()");
                    if (nodeWednesday != null)
                    {
                        isWorkDay = bool.Parse(nodeWednesday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Wednesday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeThursday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Thursday']/text()");
                    if (nodeThursday != null)
                    {
                        isWorkDay = bool.Parse(nodeThursday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Thursday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeFriday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Friday']/text()");
                    if (nodeFriday != null)
                    {
                        isWorkDay = bool.Parse(nodeFriday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Friday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeSaturday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Saturday']/text()");
                    if (nodeSaturday != null)
                    {
                        isWorkDay = bool.Parse(nodeSaturday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Saturday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }

                    XmlNode nodeSunday = _xmlDoc.SelectSingleNode("/ULM/PARAM[@name='Sunday']/text()");
                    if (nodeSunday != null)
                    {
                        isWorkDay = bool.Parse(nodeSunday.Value);
                        retval.Add(new JALDERENWeekDay()
                        {
                            DayName = DayOfWeek.Sunday.ToString(),
                            IsWorkDay = isWorkDay ? '1' : '0',
                            FromHour = fromhour,
                            ToHour = tohour
                        });
                    }
                }
            }
            // Item1 is null when hours were missing or the message type differs. Item2 is null
            // when first_day was absent.
            return new Tuple<List<JALDERENWeekDay>, DayOfWeek?>(retval, firstday);
        }

        /// <summary>
        /// Builds a fresh User from the add-user PARAMs. Fields whose PARAM is missing keep their
        /// defaults, and another message type returns an empty User.
        /// </summary>
        public User GetAddUserRequest()
        {
            User user = new User();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.AddUserDetails || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.AddUserDetails2)
            {
                XmlNode n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='user_name']");
                if (n != null) user.UserName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='first_name']");
                if (n != null) user.FirstName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='last_name']");
                if (n != null) user.LastName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='display_name']");
                if (n != null) user.DisplayName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='title']");
                if (n != null) user.Title = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='department']");
                if (n != null) user.Department = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='phone_number']");
                if (n != null) user.PhoneNumber = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='description']");
                if (n != null) user.Description = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='office']");
                if (n != null) user.Office = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='enabled']");
                // Any text other than a case-insensitive "true" stores '0', so "yes" disables the
                // user.
                if (n != null) user.IsValid = n.InnerText.ToLower() == "true" ? '1' : '0';

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='password']");
                if (n != null) user.Password = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='email']");
                if (n != null) user.Email = n.InnerText;

                XmlNode projectsNode = _xmlDoc.SelectSingleNode("//ULM/PROJECTS");
                // Blank text and the literal string "null" are both treated as no default project,
                // and DefaultProject then stays unset.
                if (projectsNode != null && projectsNode.Attributes["default_project_id"] != null && projectsNode.Attributes["default_project_id"].Value.Trim() != "" && projectsNode.Attributes["default_project_id"].Value.Trim() != "null")
                {
                    int defaultProjectID = Convert.ToInt32(projectsNode.Attributes["default_project_id"].Value);
                    user.DefaultProject = new Project(defaultProjectID);
                }
                // PROJECT elements without an id are skipped, and a non-numeric id throws.
                XmlNodeList projectNodes = _xmlDoc.SelectNodes("//ULM/PROJECTS/PROJECT");
                //Get p roject lists
                if (projectNodes != null && projectNodes.Count > 0)
                {
                    user.Projects = new List<Project>();
                    foreach (XmlNode node in projectNodes)
                    {
                        if (node.Attributes["id"] != null)
                        {
                            int id = Convert.ToInt32(node.Attributes["id"].Value);
                            user.Projects.Add(new Project(id));
                        }
                    }
                }

                XmlNode groupNode = _xmlDoc.SelectSingleNode("//ULM/GROUPS");
                // Here, unlike the default project, an empty attribute still sets a default group,
                // with ID 0.
                if (groupNode != null && groupNode.Attributes["default_group_id"] != null)
                {
                    if (groupNode.Attributes["default_group_id"].Value.Trim() != "")
                    {
                        int defaultGroupID = Convert.ToInt32(groupNode.Attributes["default_group_id"].Value);
                        user.DefaultGroup = new Group(defaultGroupID);
                    }
                    else
                    {
                        //"All groups" ID
                        user.DefaultGroup = new Group(0);
                    }
                }
                // Projects and Groups are only created when matching elements exist. Otherwise
                // they keep the User defaults.
                XmlNodeList groupNodes = _xmlDoc.SelectNodes("//ULM/GROUPS/GROUP");
                //Get group lists
                if (groupNodes != null && groupNodes.Count > 0)
                {
                    user.Groups = new List<Group>();
                    foreach (XmlNode node in groupNodes)
                    {
                        if (node.Attributes["id"] != null)
                        {
                            int id = Convert.ToInt32(node.Attributes["id"].Value);
                            user.Groups.Add(new Group(id));
                        }
                    }
                }
            }

            return user;
        }

        /// <summary>
        /// Parses request for getting details for a user
        /// </summary>
        /// <returns>UserDetailsRequest object</returns>
        public UserDetailsRequest GetUserDetailsRequest()
        {
            UserDetailsRequest retVal = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetUserDetails || _typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetUserDetails2)
            {
                retVal = new UserDetailsRequest();
                // -1 marks "no user ID given", so callers can fall back to the Username field.
                retVal.UserID = -1;
                // This request uses the PARAM name 'userid' for the ID and 'username' for the
                // name, while updates use 'user_name'.
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='userid']");
                if (userIDNode != null && !string.IsNullOrWhiteSpace(userIDNode.InnerText))
                {
                    retVal.UserID = Convert.ToInt32(userIDNode.InnerText.Trim());
                }
                XmlNode usernameNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='username']");
                if (usernameNode != null && !string.IsNullOrWhiteSpace(usernameNode.InnerText))
                {
                    retVal.Username = usernameNode.InnerText.Trim();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Parses request for getting details for a group
        /// </summary>
        /// <returns>GroupDetailsRequest object</returns>
        public GroupDetailsRequest GetGroupDetailsRequest()
        {
            // Returns null unless the message is GetGroupDetails.
            GroupDetailsRequest retVal = null;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.GetGroupDetails)
            {
                retVal = new GroupDetailsRequest();
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_id']");
                if (groupIDNode != null)
                {
                    // Untrimmed InnerText goes to Convert.ToInt32, which throws on empty or
                    // non-numeric text. GroupID keeps its default only when the PARAM is missing.
                    retVal.GroupID = Convert.ToInt32(groupIDNode.InnerText);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the Id of the user that is being updated
        /// </summary>
        /// <returns></returns>
        public int GetUpdateUserDetailsID()
        {
            // -1 is returned for another message type or a blank userid, so callers can't tell the
            // two cases apart.
            int retval = -1;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.UpdateUserDetails)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='userid']");
                if (userIDNode != null && !string.IsNullOrWhiteSpace(userIDNode.InnerText))
                {
                    retval = Convert.ToInt32(userIDNode.InnerText);
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns the trimmed user_name of an update request, or an empty string when it is
        /// missing or blank.
        /// </summary>
        public string GetUpdateUserDetailsUsername()
        {
            string retVal = string.Empty;
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.UpdateUserDetails)
            {
                XmlNode usernameNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='user_name']");
                if (usernameNode != null && !string.IsNullOrWhiteSpace(usernameNode.InnerText))
                {
                    retVal = usernameNode.InnerText.Trim();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Overwrites the supplied User in place. Scalar fields change only when their PARAM
        /// exists, Projects is replaced wholesale, and Groups is merged. user.Groups must already
        /// be a non-null list, because it is searched and indexed without a check.
        /// </summary>
        public void GetUpdateUserDetailsRequest(User user)
        {
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.UpdateUserDetails)
            {
                XmlNode n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='userid']");
                // Unlike GetUpdateUserDetailsID, this throws on a blank userid instead of falling
                // back to -1.
                if (n != null) user.ID = Convert.ToInt32(n.InnerText);

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='user_name']");
                if (n != null) user.UserName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='first_name']");
                if (n != null) user.FirstName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='last_name']");
                if (n != null) user.LastName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='display_name']");
                if (n != null) user.DisplayName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='title']");
                if (n != null) user.Title = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='department']");
                if (n != null) user.Department = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='phone_number']");
                if (n != null) user.PhoneNumber = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='description']");
                if (n != null) user.Description = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='office']");
                if (n != null) user.Office = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='email']");
                if (n != null) user.Email = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='enabled']");
                if (n != null) user.IsValid = n.InnerText.ToLower() == "true" ? '1' : '0';

                // The project list is rebuilt from the request alone, so any project not listed is
                // dropped from the user.
                user.Projects = new List<Project>();

                //Default project
                XmlNode projectsNode = _xmlDoc.SelectSingleNode("//ULM/PROJECTS");
                // -1 stays the value when no usable default is given, and the DefaultProject match
                // below then relies on no PROJECT having id -1.
                int defaultProjectID = -1;
                if (projectsNode != null && projectsNode.Attributes["default_project_id"] != null && projectsNode.Attributes["default_project_id"].Value != "null" && projectsNode.Attributes["default_project_id"].Value.Trim() != "")
                {
                    defaultProjectID = BravaTia.Shared.Tools.ConvertToInt(projectsNode.Attributes["default_project_id"].Value);
                }

                XmlNodeList projectNodes = _xmlDoc.SelectNodes("//ULM/PROJECTS/PROJECT");
                var isDefaultProjectSelected = false;
                //Get p roject lists
                if (projectNodes != null && projectNodes.Count > 0)
                {
                    foreach (XmlNode node in projectNodes)
                    {
                        if (node.Attributes["id"] != null)
                        {
                            int id = Convert.ToInt32(node.Attributes["id"].Value);
                            // The match is checked before the group_name filter, so a group-named
                            // entry whose id equals the default also counts as selecting it.
                            if (id == defaultProjectID)
                            {
                                isDefaultProjectSelected = true;
                            }
                            if (node.Attributes["group_name"] == null || node.Attributes["group_name"].Value.Trim().Length == 0) //Make sure that is not a gruop, XSLT now adds also Groups
                            {
                                user.Projects.Add(new Project(id));
                            }
                        }
                    }
                }
                // For example, default_project_id 4 with PROJECT ids 2 and 4 keeps project 4 as
                // the default. With ids 2 and 5, DefaultProject is cleared to null.
                if (isDefaultProjectSelected) //Check that projects collection contains the default project, excluding groups
                {
                    user.DefaultProject = new Project(Convert.ToInt32(defaultProjectID));
                }
                else
                {
                    user.DefaultProject = null;
                }

                //Default group
                XmlNode groupNode = _xmlDoc.SelectSingleNode("//ULM/GROUPS");
                int defaultGroupID = -1;
                if (groupNode != null && groupNode.Attributes["default_group_id"] != null && groupNode.Attributes["default_group_id"].Value != "null" && groupNode.Attributes["default_group_id"].Value.Trim() != "")
                {
                    defaultGroupID = BravaTia.Shared.Tools.ConvertToInt(groupNode.Attributes["default_group_id"].Value);
                }
                // The flag is reused here to mean the requested default group was among the listed
                // groups.
                isDefaultProjectSelected = false;
                XmlNodeList groupNodes = _xmlDoc.SelectNodes("//ULM/GROUPS/GROUP");
                List<int> newUserGroups = new List<int>();
                //Get group lists
                if (groupNodes != null && groupNodes.Count > 0)
                {
                    foreach (XmlNode node in groupNodes)
                    {
                        if (node.Attributes["id"] != null)
                        {
                            int groupID = Convert.ToInt32(node.Attributes["id"].Value);

                            if (groupID != GroupRepository.BravaTiaEveryoneGroup.ID)  //do not store the bravaTia group
                            {
                                if (groupID == defaultGroupID)
                                {
                                    isDefaultProjectSelected = true;
                                }
                                // Groups already on the user are kept as they are, and only unseen
                                // IDs get a new Group. newUserGroups records every requested ID
                                // for the removal pass below.
                                if (!user.Groups.Any(g => g.ID == groupID))
                                {
                                    user.Groups.Add(new Group() { ID = groupID });
                                }
                                newUserGroups.Add(groupID);
                            }
                        }
                    }
                }

                List<int> droppedGroupsInd = new List<int>();
                // Collects the indexes of the user's groups that the request no longer lists,
                // keeping the Everyone group. Walking from the end gives indexes in descending
                // order.
                for (int i = user.Groups.Count - 1; i >= 0; i--)
                {
                    if (user.Groups[i].ID != GroupRepository.BravaTiaEveryoneGroup.ID && !newUserGroups.Contains((int)user.Groups[i].ID))
                    {
                        droppedGroupsInd.Add(i);
                    }
                }
                // Removing in descending index order keeps the remaining indexes valid. For
                // example, groups [5, Everyone, 7, 9] with requested 7 and 9 drop index 0 only,
                // leaving [Everyone, 7, 9].
                foreach (int ind in droppedGroupsInd)
                {
                    user.Groups.RemoveAt(ind);
                };


                //User belongs to only one group
                if (user.Groups.Count == 1)
                {
                    // The sole remaining group always becomes the default, whatever
                    // default_group_id says, even if that group is Everyone.
                    user.DefaultGroup = user.Groups[0];
                }
                else if (!isDefaultProjectSelected || defaultGroupID == GroupRepository.BravaTiaEveryoneGroup.ID) //Check that projects collection contains the default project, excluding All groups
                {
                    //Whene user belongs to multiple groups and none of them is selected as default, use "All groups" as default group
                    user.DefaultGroup = new Group(GroupRepository.BravaTiaEveryoneGroup.ID.Value);
                }
                else
                {
                    // Reached only with several groups, a requested default that was among them
                    // and isn't Everyone, so that ID becomes the default.
                    user.DefaultGroup = new Group(Convert.ToInt32(defaultGroupID));
                }
            }
        }

        public Group GetAddGroupRequest()
        {
            // Returns an empty Group for another message type. ParentGroups is set only when
            // group_parent_id is present.
            Group group = new Group();
            if (_typeOfMessage == BravaTia.Shared.Enums.MessageTypes.AddGroupDetails)
            {
                XmlNode n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_name']");
                if (n != null) group.GroupName = n.InnerText;

                n = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_parent_id']");
                if (n != null)
                {
                    //New group parent ID
                    GroupRepository groupRepository = new GroupRepository(CustomerName);
                    Group parentGroup = null;
                    // A non-empty parent ID is looked up through a repository for this
                    // CustomerName, and non-numeric text throws. An empty parent ID attaches the
                    // group to the All Groups group instead.
                    if (n.InnerText.Trim() != "")
                    {
                        parentGroup = groupRepository.GetByIdLazy(Convert.ToInt32(n.InnerText));
                    }
                    else
                    {
                        parentGroup = GroupRepository.BravaTiaAllGroupsGroup; //add it directly to the All Groups group
                    }
                    // The group always gets exactly one parent, and that single entry is whatever
                    // the lookup returned.
                    group.ParentGroups = new List<Group>(1) { parentGroup };
                }
            }

            return group;
        }

        #endregion
    }
}
