/*
 * Reads fields from the parsed request document `_xmlDoc` into request objects and domain objects
 * for project, group, user and configuration messages. Most readers first compare `_typeOfMessage`
 * with the message types they serve. If it does not match, they return a default: an empty object,
 * -1, an empty list or an empty string, or null for the update-project request. Scalar parameters
 * mostly come from `PARAM` elements under `ULM/PARAMETERS`, matched by their name attribute, and
 * lists come from repeated child elements. Some readers also load users and groups through
 * repositories built with `CustomerName`, and `AnalyzeLicenseServerRequest` hands each
 * `SERVERCONFIG` node's hosts to `AnalyzeServerHosts`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Enums;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// Builds a new `Project` from an `ADD_PROJECT` message. For any other message type it
        /// returns an empty `Project` and an empty `defaultProjectUsers` list. Users are loaded
        /// through `UserRepository` and groups through `GroupRepository` for `CustomerName`, so the
        /// method reads stored data as well as the XML. User ids flagged `set_default_project="1"`
        /// go into `defaultProjectUsers`, while flagged groups get `DefaultProject` pointing at the
        /// returned project itself.
        /// </summary>
        public Project GetAddProjectRequest(out IList<int> defaultProjectUsers)
        {
            var retVal = new Project();
            // Assigned before the type check because an out parameter must be set on every path,
            // so callers get an empty list rather than an unassigned one.
            defaultProjectUsers = new List<int>();

            if (_typeOfMessage == MessageTypes.ADD_PROJECT)
            {
                // Stamped with the server's UTC clock rather than taken from the message.
                retVal.CreatedDate = DateTime.UtcNow;
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='project_name']");
                if (node != null)
                {
                    retVal.ProjectName = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='enabled']");
                if (node != null)
                {
                    // Only the exact lowercase text "true" yields '1'; "True", "1" or any other
                    // text yields '0'. Without the element, `IsValid` keeps whatever a new
                    // `Project` starts with.
                    retVal.IsValid = node.InnerText == "true" ? '1' : '0';
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='priority']");
                if (node != null)
                {
                    // `Enum.Parse` with ignoreCase true accepts member names in any letter case,
                    // so "high" and "HIGH" give the same member; a name that matches no member
                    // throws `ArgumentException`.
                    retVal.Priority = (ProjectPriority)Enum.Parse(typeof(ProjectPriority), node.InnerText, true);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='allocated_time']");
                if (node != null)
                {
                    // `int.Parse` throws on empty or non-numeric text, so a present but blank
                    // `allocated_time` aborts the whole request.
                    retVal.AllocatedTime = int.Parse(node.InnerText);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='percent_done']");
                if (node != null)
                {
                    retVal.PercentDone = int.Parse(node.InnerText);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='created_in']");
                if (node != null)
                {
                    // `CreationSource` is read before the dates because the start and end parsing
                    // below branches on it; moving this later would make those branches see the
                    // unset value.
                    retVal.CreationSource = (ProjectSource)Enum.Parse(typeof(ProjectSource), node.InnerText, true);
                }

                // This path starts with a single slash and selects the text node, so it matches
                // only when `ULM` is the root element and the `PARAM` has direct text; an empty
                // element gives null and the date is left unset.
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (node != null && node.Value.Trim() != "")
                {
                    if (retVal.CreationSource == ProjectSource.BravaTia)
                    {
                        // A `BravaTia`-sourced message carries the date as text in the user's time
                        // zone, and a method of this class converts it to UTC.
                        retVal.StartDate = ConvertDateTimeFromUserTimeZoneToUTC(node.Value.Trim());
                    }
                    else
                    {
                        retVal.StartDate = Tools.Num2Date(Convert.ToDouble(node.InnerText), true);
                    }
                }

                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (node != null && node.Value.Trim() != "")
                {
                    if (retVal.CreationSource == ProjectSource.BravaTia)
                    {
                        retVal.EndDate = ConvertDateTimeFromUserTimeZoneToUTC(node.Value.Trim());
                    }
                    else
                    {
                        retVal.EndDate = Tools.Num2Date(Convert.ToDouble(node.InnerText), true);
                    }
                }
                
                XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/USERS/USER");
                XmlNodeList userGroupNodes;
                if (null != nodes)
                {
                    int nUserID = 0;
                    IUserRepository userRepo = new UserRepository(CustomerName);
                    retVal.Users = new List<UserHeader>();
                    foreach (XmlNode node2 in nodes)
                    {
                        // Every `USER` needs an id attribute: a missing one makes
                        // `Attributes["id"]` null and throws, and non-numeric text throws
                        // `FormatException`.
                        nUserID = Convert.ToInt32(node2.Attributes["id"].Value);
                        // The null-conditional makes a missing `set_default_project` attribute
                        // count as false; only the exact value "1" sets the flag.
                        var setDefaultProject = node2.Attributes["set_default_project"]?.Value == "1";
                        // Each user is a separate repository call. The two boolean arguments are
                        // options of `UserRepository`, and the result is turned into the header
                        // type the project stores.
                        var userHeader = userRepo.GetById(nUserID, false, true);
                        if (setDefaultProject)
                        {
                            // Only the id is recorded here; this method does not change the user
                            // record itself for the default-project flag.
                            defaultProjectUsers.Add(nUserID);
                        }

                        retVal.Users.Add(userHeader.ToUserHeader());
                    }
                }

                userGroupNodes = _xmlDoc.SelectNodes("//ULM/GROUPS/GROUP");
                if (null != userGroupNodes)
                {
                    int nGroupID = 0;
                    IGroupRepository groupRepo = new GroupRepository(CustomerName);
                    retVal.Groups = new List<Group>();
                    foreach (XmlNode node2 in userGroupNodes)
                    {
                        nGroupID = Convert.ToInt32(node2.Attributes["id"].Value);
                        var setDefaultProject = node2.Attributes["set_default_project"]?.Value == "1";
                        var group = groupRepo.GetById(nGroupID);
                        if (setDefaultProject)
                        {
                            // The group points at the same `Project` instance being built, so
                            // later changes to `retVal` are visible through
                            // `group.DefaultProject`.
                            group.DefaultProject = retVal;
                        }

                        retVal.Groups.Add(group);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns a `ProjectUsersRequest` carrying the `project_id` of a `GET_USERS_PER_PROJECT`
        /// message. A blank or missing id, or another message type, leaves `ProjectID` at its
        /// default.
        /// </summary>
        public ProjectUsersRequest GetProjectUsersRequest()
        {
            var retVal = new ProjectUsersRequest();

            if (_typeOfMessage == MessageTypes.GET_USERS_PER_PROJECT)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='project_id']");
                if (node != null && node.InnerText.Trim() != "")
                {
                    // `Convert.ToInt32` gets the untrimmed text, which is fine because integer
                    // parsing allows surrounding whitespace, but non-numeric text throws.
                    retVal.ProjectID = Convert.ToInt32(node.InnerText);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same pattern as `GetProjectUsersRequest`, applied to the `group_id` of a
        /// `GET_USERS_PER_GROUP` message.
        /// </summary>
        public GroupUsersRequest GetGroupUsersRequest()
        {
            var retVal = new GroupUsersRequest();

            if (_typeOfMessage == MessageTypes.GET_USERS_PER_GROUP)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_id']");
                if (node != null && node.InnerText.Trim() != "")
                {
                    retVal.GroupID = Convert.ToInt32(node.InnerText);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the `group_id` of an `UPDATE_GROUP` message, or -1 when the message has another
        /// type or no `group_id`. Unlike the getters above, a present but empty `group_id` is not
        /// skipped and makes `Convert.ToInt32` throw.
        /// </summary>
        public int GetUpdateGroupID()
        {
            int retVal = -1;
            if (_typeOfMessage == MessageTypes.UPDATE_GROUP)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_id']");
                if (node != null)
                {
                    retVal = Convert.ToInt32(node.InnerText);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Applies an `UPDATE_GROUP` message to the `Group` passed in and returns that same
        /// instance, so fields absent from the message keep the caller's values. Parents come from
        /// one of two sources: a `PARENT_GROUPS` list replaces them entirely, or else a
        /// `group_parent_id`/`group_prev_parent_id` pair edits the existing list. For other message
        /// types the group is returned unchanged.
        /// </summary>
        public Group GetUpdateGroupRequest(Group retVal)
        {
            if (_typeOfMessage == MessageTypes.UPDATE_GROUP)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_id']");
                if (node != null)
                {
                    retVal.ID = Convert.ToInt32(node.InnerText);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_name']");
                if (node != null)
                {
                    retVal.GroupName = node.InnerText;
                }

                XmlNodeList groupNodes = _xmlDoc.SelectNodes("//ULM/PARENT_GROUPS/GROUP");

                // When at least one `PARENT_GROUPS/GROUP` exists, the list is rebuilt from scratch
                // and the single-parameter branch below is not consulted.
                if (groupNodes != null && groupNodes.Count > 0)
                {
                    retVal.ParentGroups = new List<Group>();

                    Group g = null;
                    foreach (XmlNode groupNode in groupNodes)
                    {
                        // `GROUP` elements whose id is missing or blank are skipped without error.
                        if (groupNode.Attributes["id"]?.Value != null && groupNode.Attributes["id"].Value.Trim() != "")
                        {
                            // The literal "root" stands for the shared
                            // `GroupRepository.BravaTiaAllGroupsGroup` instead of a numeric id.
                            // Any other value must be numeric, and `Convert.ToInt32` receives the
                            // untrimmed attribute text.
                            if (groupNode.Attributes["id"].Value.Trim() == "root")
                            {
                                retVal.ParentGroups.Add(GroupRepository.BravaTiaAllGroupsGroup);
                            }
                            else
                            {
                                // A new `GroupRepository` is created for each parent and queried
                                // with `GetByIdLazy`, so each listed parent costs one lookup.
                                g = new GroupRepository(CustomerName).GetByIdLazy(Convert.ToInt32(groupNode.Attributes["id"].Value));
                                retVal.ParentGroups.Add(g);
                            }
                        }
                    }
                }
                else
                {
                    // Fallback path: the parent changes only when both parameters are present and
                    // their trimmed texts differ. For example, parent "5" with previous "3" adds
                    // group 5 and then removes group 3, while parent "5" with previous "5" leaves
                    // `ParentGroups` as passed in.
                    node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_parent_id']");
                    var prevParentParamNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='group_prev_parent_id']");
                    if (node != null && node.InnerText != null && (prevParentParamNode?.InnerText != null) && (node.InnerText.Trim() != prevParentParamNode.InnerText.Trim()))
                    {
                        // The caller's existing list is kept, so this branch adds to and removes
                        // from the current parents instead of replacing them.
                        if (retVal.ParentGroups == null)
                        {
                            retVal.ParentGroups = new List<Group>();
                        }

                        // "root" maps to the all-groups group. An empty new parent adds nothing,
                        // so together with the removal below it only detaches the group from its
                        // previous parent.
                        if (node.InnerText.Trim() == "root")
                        {
                            retVal.ParentGroups.Add(GroupRepository.BravaTiaAllGroupsGroup);
                        }
                        else if (node.InnerText.Trim() != "")
                        {
                            Group p = new GroupRepository(CustomerName).GetByIdLazy(Convert.ToInt32(node.InnerText));
                            retVal.ParentGroups.Add(p);
                        }

                        // Remove previous parent id from group
                        if (prevParentParamNode.InnerText.Trim() == "root")
                        {
                            // Filtering by ID and assigning a new list drops every entry with the
                            // previous id, not just the first.
                            retVal.ParentGroups = retVal.ParentGroups.Where(g => g.ID != GroupRepository.BravaTiaAllGroupsGroup.ID).ToList();
                        }
                        else if(prevParentParamNode.InnerText.Trim() != "")
                        {
                            // `Convert.ToInt32` runs inside the lambda, so the previous id is
                            // parsed once per list entry when `ToList` enumerates; with an empty
                            // list it is never parsed at all.
                            retVal.ParentGroups = retVal.ParentGroups.Where(g => g.ID != Convert.ToInt32(prevParentParamNode.InnerText)).ToList();
                        }
                    }
                    else if (retVal.ParentGroups.IsNullOrEmpty())
                    {
                        // Reached when the parent parameters are missing or unchanged; a group
                        // with no parents is then attached to the all-groups group, so this path
                        // never returns a null or empty parent list.
                        retVal.ParentGroups = new List<Group>() { GroupRepository.BravaTiaAllGroupsGroup };
                    }
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='enabled']");
                if (node != null && node.InnerText.Trim() != "")
                {
                    // Unlike `GetAddProjectRequest`, the text is trimmed and lower-cased, so
                    // "True" and " TRUE " both give '1'; an empty value leaves `IsValid`
                    // unchanged.
                    retVal.IsValid = node.InnerText.Trim().ToLower() == "true" ? '1' : '0';
                }
            }

            return retVal;
        }

        /// <summary>
        /// For `ADD_HOST_GROUP` only the `hostgroup_name` is read into a new `Group`; every other
        /// field keeps its default.
        /// </summary>
        public Group GetAddHostGroupRequest()
        {
            var retVal = new Group();

            if (_typeOfMessage == MessageTypes.ADD_HOST_GROUP)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='hostgroup_name']");
                if (node != null)
                {
                    retVal.GroupName = node.InnerText;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Shared by `UPDATE_PROJECT` and `UPDATE_PROJECT_SETTINGS`; returns -1 when the type
        /// differs or `project_id` is missing.
        /// </summary>
        public int GetUpdateProjectID()
        {
            int retVal = -1;
            if (_typeOfMessage == MessageTypes.UPDATE_PROJECT || _typeOfMessage == MessageTypes.UPDATE_PROJECT_SETTINGS)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='project_id']");
                if (node != null)
                {
                    retVal = Convert.ToInt32(node.InnerText);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Collects the `ULM/ID` elements of delete, disable and enable project messages. The list
        /// does not record which of the three actions applies; that comes from the message type
        /// alone.
        /// </summary>
        public List<int> GetProjectsIDsToDeleteOrDisable()
        {
            var retVal = new List<int>();
            if (_typeOfMessage == MessageTypes.DELETE_PROJECT || _typeOfMessage == MessageTypes.DISABLE_PROJECTS || _typeOfMessage == MessageTypes.ENABLE_PROJECTS)
            {
                XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/ID");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        // `InnerXml` is read, so an ID holding markup instead of plain digits
                        // makes `Convert.ToInt32` throw, and one bad entry aborts the whole list.
                        retVal.Add(Convert.ToInt32(node.InnerXml.Trim()));
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Unlike the other readers, this returns null rather than an empty object when the message
        /// is not `UPDATE_PROJECT`. Users and groups are kept as (id, set-default flag) tuples
        /// without any repository lookup, unlike `GetAddProjectRequest`.
        /// </summary>
        public UpdateProjectRequest GetUpdateProjectRequest()
        {
            UpdateProjectRequest retVal = null;
            if (_typeOfMessage == MessageTypes.UPDATE_PROJECT)
            {
                retVal = new UpdateProjectRequest();
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='project_id']");
                if (node != null)
                {
                    retVal.ID = Convert.ToInt32(node.InnerText);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='project_name']");
                if (node != null)
                {
                    retVal.ProjectName = node.InnerText;
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='enabled']");
                if (node != null && node.InnerText.Trim() != "")
                {
                    retVal.IsValid = node.InnerText.Trim().ToLower() == "true" ? '1' : '0';
                }

                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (node != null && node.Value.Trim() != "")
                {
                    // Dates here are always parsed as user-time-zone text; there is no numeric
                    // branch because `CreationSource` is not read for updates.
                    retVal.StartDate = ConvertDateTimeFromUserTimeZoneToUTC(node.Value.Trim());
                }

                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (node != null && node.Value.Trim() != "")
                {
                    retVal.EndDate = ConvertDateTimeFromUserTimeZoneToUTC(node.Value.Trim());
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='priority']");
                if (node != null)
                {
                    retVal.Priority = (ProjectPriority)Enum.Parse(typeof(ProjectPriority), node.InnerText, true);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='allocated_time']");
                if (node != null)
                {
                    retVal.AllocatedTime = int.Parse(node.InnerText);
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='percent_done']");
                if (node != null)
                {
                    retVal.PercentDone = int.Parse(node.InnerText);
                }

                XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/USERS/USER");
                XmlNodeList userGroupNodes;
                if (null != nodes)
                {
                    int nUserID = 0;
                    bool setDefaultProject = false;
                    retVal.Users = new List<Tuple<int, bool>>();
                    foreach (XmlNode node2 in nodes)
                    {
                        nUserID = Convert.ToInt32(node2.Attributes["id"].Value);
                        // Same rule as the add path: only the exact value "1" marks the entry, and
                        // a missing attribute means false.
                        setDefaultProject = node2.Attributes["set_default_project"] != null && node2.Attributes["set_default_project"].Value == "1";
                        // Repeated `USER` ids produce repeated tuples; nothing here removes
                        // duplicates.
                        retVal.Users.Add(Tuple.Create(nUserID, setDefaultProject));
                    }
                }

                userGroupNodes = _xmlDoc.SelectNodes("//ULM/GROUPS/GROUP");
                if (null != userGroupNodes)
                {
                    int nGroupID = 0;
                    bool setDefaultProject = false;
                    retVal.Groups = new List<Tuple<int, bool>>();
                    foreach (XmlNode node2 in userGroupNodes)
                    {
                        nGroupID = Convert.ToInt32(node2.Attributes["id"].Value);
                        setDefaultProject = node2.Attributes["set_default_project"] != null && node2.Attributes["set_default_project"].Value == "1";
                        retVal.Groups.Add(Tuple.Create(nGroupID, setDefaultProject));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads an `ENABLE_OR_DISABLE_USERS` message: the action attribute of the `USERS` element
        /// and an id/name pair per `USER`. `Users` stays at its default when no `USER` element
        /// exists.
        /// </summary>
        public UpdateMultipleUsersRequest GetEnableOrDisableUsersRequest()
        {
            var retVal = new UpdateMultipleUsersRequest();

            if (_typeOfMessage == MessageTypes.ENABLE_OR_DISABLE_USERS)
            {
                // The relative path "ULM/USERS" matches only when `ULM` is the root element. If
                // `USERS` is absent, `SelectSingleNode` returns null and reading `Attributes`
                // throws `NullReferenceException`.
                var userActionNode = _xmlDoc.SelectSingleNode("ULM/USERS").Attributes["action"];
                if (userActionNode != null)
                    retVal.Action = userActionNode.Value;

                XmlNodeList nodes = _xmlDoc.SelectNodes("//ULM/USERS/USER");

                if (nodes != null && nodes.Count > 0)
                {
                    retVal.Users = new List<UserVal>();

                    foreach (XmlNode node in nodes)
                    {
                        XmlAttribute idAttribute = node.Attributes["id"];

                        // `USER` elements without an id are skipped; the name is optional and left
                        // unset when absent.
                        if (idAttribute != null)
                        {
                            UserVal user = new UserVal();
                            user.ID = Convert.ToInt32(idAttribute.Value);

                            XmlAttribute nameAttribute = node.Attributes["name"];
                            if (nameAttribute != null)
                                user.Name = nameAttribute.Value;

                            retVal.Users.Add(user);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// For `UPDATE_USERS_PER_PROJECT` the project id comes from the `project_id` attribute of
        /// the `USERS` element, not from a `PARAM`; -1 means no such attribute or another message
        /// type.
        /// </summary>
        public int GetUpdateUsersPerProjectID()
        {
            int retVal = -1;
            if (_typeOfMessage == MessageTypes.UPDATE_USERS_PER_PROJECT)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/USERS");
                if (node != null && node.Attributes["project_id"] != null)
                {
                    retVal = Convert.ToInt32(node.Attributes["project_id"].Value);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Companion to `GetUpdateUsersPerProjectID`: returns the ids of the `USER` elements in the
        /// same message, skipping those without an id, so the two calls together give the project
        /// and its listed users.
        /// </summary>
        public List<int> GetUpdateUsersPerProjectIDs()
        {
            List<int> retVal = new List<int>();

            if (_typeOfMessage == MessageTypes.UPDATE_USERS_PER_PROJECT)
            {
                XmlNodeList nodeList = _xmlDoc.SelectNodes("//ULM/USERS/USER");
                if (nodeList != null)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        if (node.Attributes["id"] != null)
                        {
                            retVal.Add(Convert.ToInt32(node.Attributes["id"].Value));
                        }
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Returns the `repassword` parameter text of `UPDATE_USER` or `ADD_USER` messages as
        /// given, or an empty string; nothing here compares it with another field.
        /// </summary>
        public string GetUserRePassword()
        {
            string retVal = "";
            if (_typeOfMessage == MessageTypes.UPDATE_USER || _typeOfMessage == MessageTypes.ADD_USER)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='repassword']");
                if (node != null)
                {
                    retVal = node.InnerText;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads the root-level `/ULM/ID` of a `DELETE_GROUP` message through
        /// `ServerTools.ConvertToInt`; blank text or another message type gives -1.
        /// </summary>
        public int GetDeleteGroup2ID()
        {
            int retVal = -1;
            if (_typeOfMessage == MessageTypes.DELETE_GROUP)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (node != null && node.InnerXml.Trim() != "")
                {
                    retVal = ServerTools.ConvertToInt(node.InnerXml.Trim());
                }
            }
            return retVal;
        }

        /// <summary>
        /// Copies the user, password and `export_request` attributes of the `ULM/MESSAGE` element
        /// for `GET_CONFIG` and `CONFIGURATION_IMPORTED_DOT_XLSX_RESPONSE` messages.
        /// </summary>
        public ConfigRequest GetConfigRequest()
        {
            ConfigRequest retVal = new ConfigRequest();

            if (_typeOfMessage == MessageTypes.GET_CONFIG || _typeOfMessage == MessageTypes.CONFIGURATION_IMPORTED_DOT_XLSX_RESPONSE)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("ULM/MESSAGE");
                // A message without a `MESSAGE` element makes `node` null and this loop throws.
                // Unknown attribute names are ignored, and XML forbids repeated attribute names,
                // so each field is set at most once.
                foreach (XmlAttribute att in node.Attributes)
                {
                    if (att.Name == "user")
                    {
                        retVal.UserName = att.Value;
                    }

                    if (att.Name == "password")
                    {
                        retVal.UserPassword = att.Value;
                    }

                    if (att.Name == "export_request")
                    {
                        // The comparison ignores case, so "True" or "TRUE" set `ExportRequest`;
                        // any other text leaves it false.
                        retVal.ExportRequest = att.Value.ToLower() == "true";
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds one `LicenseServerConfig` per root-level `SERVERCONFIG` element, whatever
        /// `_typeOfMessage` is. Known attribute names are mapped through the switch and unknown
        /// ones are ignored. `HOST` children are then appended by `AnalyzeServerHosts`, and a parse
        /// failure in any attribute aborts the whole list.
        /// </summary>
        public IList<LicenseServerConfig> AnalyzeLicenseServerRequest()
        {
            IList<LicenseServerConfig> retVal = new List<LicenseServerConfig>();
            XmlNodeList licNodes = _xmlDoc.SelectNodes("/ULM/SERVERCONFIG");
            foreach (XmlNode licNode in licNodes)
            {
                LicenseServerConfig licServerConfig = new LicenseServerConfig();

                foreach (XmlAttribute attribute in licNode.Attributes)
                {
                    string attributeName = attribute.Name;
                    switch (attributeName)
                    {
                        case "id":
                            licServerConfig.ID = attribute.Value;
                            break;
                        case "description":
                            licServerConfig.Description = attribute.Value;
                            break;
                        case "timezone":
                            licServerConfig.TimeZone = attribute.Value;
                            break;
                        case "enabled":
                            if (attribute.Value != null)
                            {
                                // `Convert.ToChar(string)` needs exactly one character: "1" gives
                                // '1', while "" or "10" throw `FormatException`.
                                licServerConfig.Enabled = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "sampleRate":
                            // A `sampleRate` of -1 leaves `SampleRate` at its default; any other
                            // integer, such as 30, is stored, and non-numeric text throws.
                            const int defaultSampleRate = -1;

                            var sample = Convert.ToInt32(attribute.Value);
                            if (sample != defaultSampleRate)
                            {
                                licServerConfig.SampleRate = sample;
                            }

                            break;
                        case "is_triad":
                            licServerConfig.IsTriad = Convert.ToChar(attribute.Value);
                            break;
                        case "licensemanager":
                            licServerConfig.LmType = attribute.Value;
                            break;
                        case "has_license_file":
                            // Only a value that is exactly the one-character null string is
                            // skipped; every other value must still be a single character for
                            // `Convert.ToChar`.
                            const char defaultHasLicenseFile = '\0';
                            if (attribute.Value != null && attribute.Value != defaultHasLicenseFile.ToString())
                            {
                                licServerConfig.HasLicenseFile = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "server_side_sampling":
                            const char defaultServerSideSampling = '\0';
                            if (attribute.Value != null && attribute.Value != defaultServerSideSampling.ToString())
                            {
                                licServerConfig.ServerSideSampling = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "related_servers_exist":
                            // Set to '0' first, so a present but blank or whitespace value yields
                            // '0' instead of reaching `Convert.ToChar` and throwing; "1" yields
                            // '1'.
                            licServerConfig.RelatedServersExist = '0';
                            if (string.IsNullOrWhiteSpace(attribute.Value))
                            {
                                break;
                            }

                            const char defaultRelatedServersExist = '\0';
                            if (attribute.Value != defaultRelatedServersExist.ToString())
                            {
                                licServerConfig.RelatedServersExist = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "is_token_enabled":
                            // Same defaulting as `related_servers_exist`: a present but blank
                            // value means '0'.
                            licServerConfig.IsTokenEnabled = '0';
                            if (string.IsNullOrWhiteSpace(attribute.Value))
                            {
                                break;
                            }

                            const char defaultIsTokenEnabled = '\0';
                            if (attribute.Value != defaultIsTokenEnabled.ToString())
                            {
                                licServerConfig.IsTokenEnabled = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "cluster_name":
                            // An empty `cluster_name` is ignored, so `ClusterName` keeps its prior
                            // value instead of becoming an empty string; `vendor_name` below works
                            // the same way.
                            if (attribute.Value != null && attribute.Value != string.Empty)
                            {
                                licServerConfig.ClusterName = attribute.Value;
                            }

                            break;
                        case "vendor_name":
                            if (attribute.Value != null && attribute.Value != string.Empty)
                            {
                                licServerConfig.VendorName = attribute.Value;
                            }

                            break;
                        case "show_allocations":
                            const char defaultShowAllocations = '\0';
                            if (attribute.Value != null && attribute.Value != defaultShowAllocations.ToString())
                            {
                                licServerConfig.ShowAlocations = Convert.ToChar(attribute.Value);
                            }

                            break;
                        case "config_request_id":
                            if (attribute.Value != null && attribute.Value != string.Empty)
                            {
                                // Parsed only when non-empty; non-numeric text still throws.
                                licServerConfig.ConfigurationReuqestID = Convert.ToInt32(attribute.Value);
                            }

                            break;
                    }
                }

                // The relative path takes only `HOST` elements directly under this `SERVERCONFIG`.
                var hostNodes = licNode.SelectNodes("HOST");
                AnalyzeServerHosts(licServerConfig, hostNodes);

                retVal.Add(licServerConfig);
            }

            return retVal;
        }

        /// <summary>
        /// Appends one `LMHostRequest` per `HOST` node to `configServerNode.LMHosts`, reading id,
        /// hostname, port and `LoginPassword`. A null or empty node list adds nothing. `LMHosts`
        /// must already exist, since the method adds to it without creating it.
        /// </summary>
        public void AnalyzeServerHosts(LicenseServerRequest configServerNode, XmlNodeList hostNodes)
        {
            if ( hostNodes != null && hostNodes.Count > 0)    
            {
                foreach(XmlNode hostNode in hostNodes)
                {
                    var newHost = new LicenseServerRequest.LMHostRequest();
                    foreach (XmlAttribute attribute in hostNode.Attributes)
                    {
                        switch (attribute.Name)
                        {
                            case "id":
                                // An empty id becomes 0. The port has no such case, so its value
                                // must parse as an integer.
                                if (string.IsNullOrEmpty(attribute.Value))
                                    newHost.ID = 0;
                                else
                                    newHost.ID = int.Parse(attribute.Value);
                                break;

                            case "hostname":
                                newHost.Hostname = attribute.Value;
                                break;

                            case "port":
                                newHost.Port = int.Parse(attribute.Value);
                                break;

                            case "LoginPassword":
                                newHost.LoginPassword = attribute.Value;
                                break;
                        }
                    }

                    // A host is added even when none of its attributes matched, leaving it with
                    // default values.
                    configServerNode.LMHosts.Add(newHost);
                }
            }
        }

        /// <summary>
        /// Reads the `DONOTSAVECONFIG` elements of the set-config message types into
        /// `ConfigDontSave` entries holding an id and a `dirPath`.
        /// </summary>
        public List<ConfigDontSave> UpdateConfigDontSaveRequest()
        {
            List<ConfigDontSave> retVal = new List<ConfigDontSave>();

            if (_typeOfMessage == MessageTypes.SET_CONFIG_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIG_UPDATE_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIGURATION_XLSX)
            {
                XmlNodeList nodes = _xmlDoc.SelectNodes("ULM/DONOTSAVECONFIG");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        ConfigDontSave config = new ConfigDontSave();
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            int id;
                            // With `TryParse`, a non-numeric id leaves `config.ID` at its default
                            // instead of throwing, and the entry is still added.
                            if (att.Name == "id" && int.TryParse(att.Value, out id))
                            {
                                config.ID = id;
                            }

                            if (att.Name == "dirPath")
                            {
                                config.DirPath = att.Value;
                            }
                        }

                        retVal.Add(config);
                    }
                }
            }

            return retVal;
        }
                
        /// <summary>
        /// Reads `ULM/CONFIG` elements into `Config` objects for the set-config, XLSX and
        /// `CONFIG_CHANGED` message types; the sibling readers do not accept `CONFIG_CHANGED`.
        /// </summary>
        public List<Config> UpdateConfigRequest()
        {
            List<Config> retVal = new List<Config>();

            if (_typeOfMessage == MessageTypes.SET_CONFIG_RESPONSE || _typeOfMessage == MessageTypes.CONFIG_CHANGED || _typeOfMessage == MessageTypes.SET_CONFIG_UPDATE_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIGURATION_XLSX)
            {
                XmlNodeList nodes = _xmlDoc.SelectNodes("ULM/CONFIG");
                
                foreach (XmlNode node in nodes)
                {
                    Config config = new Config();
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        int id;
                        if (att.Name == "id" && int.TryParse(att.Value, out id))
                        {
                            config.ID = id;
                        }

                        if (att.Name == "name")
                        {
                            config.ConfigName = att.Value;
                        }

                        if (att.Name == "type")
                        {
                            config.ConfigType = att.Value;
                        }

                        if (att.Name == "value")
                        {
                            config.ConfigVal = att.Value;
                        }

                        if (att.Name == "category")
                        {
                            // The category must be integer text and is cast straight to
                            // `ConfigurationCategory`. An integer with no matching member, such as
                            // 99, is still stored as that value, while non-numeric text throws.
                            config.ConfigCategory = (ConfigurationCategory)int.Parse(att.Value);
                        }
                    }

                    retVal.Add(config);
                }
            }

            return retVal;
        }

        /// <summary>
        /// For `SET_CONFIG_UPDATE_RESPONSE`, reads the attribute named `configName` on the
        /// `CHANGED` element as a boolean. It returns false for other message types or when there
        /// is no `CHANGED` element.
        /// </summary>
        public bool Changed(string configName)
        {
            bool retVal = false;
            if (_typeOfMessage == MessageTypes.SET_CONFIG_UPDATE_RESPONSE)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/CHANGED");
                if (null != node)
                {
                    // `Convert.ToBoolean` accepts "true" or "false" in any case. The named
                    // attribute must exist, because a missing one makes `Attributes[configName]`
                    // null and reading `Value` throws.
                    retVal = Convert.ToBoolean(node.Attributes[configName].Value);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same shape as `UpdateConfigDontSaveRequest`, for `UNREPORTEDCONFIG` elements holding an
        /// id and a name.
        /// </summary>
        public List<ConfigUnreported> UpdateConfigUnreportedRequest()
        {
            List<ConfigUnreported> retVal = new List<ConfigUnreported>();
            if (_typeOfMessage == MessageTypes.SET_CONFIG_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIG_UPDATE_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIGURATION_XLSX)
            {
                XmlNodeList nodes = _xmlDoc.SelectNodes("ULM/UNREPORTEDCONFIG");

                if (nodes!=null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        ConfigUnreported config = new ConfigUnreported();
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            int id;
                            if (att.Name == "id" && int.TryParse(att.Value, out id))
                            {
                                config.ID = id;
                            }

                            if (att.Name == "name")
                            {
                                config.Name = att.Value;
                            }
                        }

                        retVal.Add(config);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Only `SET_CONFIG_RESPONSE` and `SET_CONFIGURATION_XLSX` are read here, so
        /// `SET_CONFIG_UPDATE_RESPONSE` yields an empty list. Each `ADDOMAINCONFIG` element is
        /// parsed by `LdapMessageFactory.ParseConfigLdapDomainNode`.
        /// </summary>
        public List<ConfigLdapDomain> UpdateConfigAdDomainsRequest()
        {
            List<ConfigLdapDomain> retVal = new List<ConfigLdapDomain>();

            if (_typeOfMessage == MessageTypes.SET_CONFIG_RESPONSE || _typeOfMessage == MessageTypes.SET_CONFIGURATION_XLSX)
            {
                var nodes = _xmlDoc.SelectNodes("//ULM/ADDOMAINCONFIG");

                if(nodes != null)
                {
                    // `XmlNodeList` enumerates as object, so `var` here is object and each item is
                    // cast to `XmlNode` before parsing.
                    foreach(var node in nodes)
                    {
                        var domain = LdapMessageFactory.ParseConfigLdapDomainNode((XmlNode)node);
                        retVal.Add(domain);
                    }
                }
            }

            return retVal;
        }
    }
}
