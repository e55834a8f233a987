/*
 * Builds the XML reply strings the server sends for group usage, user and group details, project,
 * priority and source lists, license servers, working hours, permissions, and plain error,
 * warning, success and export notices. Each public method creates a fresh XmlDocument, adds a root
 * element named by UlmName, adds a message element whose type attribute holds a MessageTypes name,
 * adds its payload and returns the document's OuterXml. The methods share no state and can be
 * called in any order. Most payload elements are siblings of the message element under the root,
 * but the project-added replies nest their parameter inside the message element, and the warning,
 * error and export replies put their text directly in it. The error and success replies built from
 * a string go through an XmlUlmContext from CreateContext and are turned into text with AsString.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        #region BuildGroupLevelsMessage

        /// <summary>
        /// Writes one group element per level, in list order, under a single groups element. An
        /// empty list still yields an empty groups element. The display header is passed only to
        /// ConvertDouble to format the usage hours for the caller.
        /// </summary>
        public static string BuildGroupLevelsMessage(IList<GroupLevel> levels, RequestHeader display)
        {
            // The root is appended to the document only after the loop. The groups element is a
            // sibling of the message element, not a child of it.
            var xDoc = new XmlDocument();

            var xULM = xDoc.CreateElement(UlmName);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.GroupsLevelsMessage.ToString());
            var xGroups = xDoc.CreateElement(GroupsName);

            foreach (var level in levels)
            {
                var xGroup = xDoc.CreateElement(GroupName);
                xGroup.SetAttribute("id", level.GroupID.ToString());
                // The built-in everyone group is sent under the name "UNGROUPED", and every other
                // group keeps its stored name.
                xGroup.SetAttribute("name", level.GrouptName == "BravaTia_Everyone" ? "UNGROUPED" : level.GrouptName);
                // The usage level is multiplied by 24 to give hours. For example, a level of 0.5
                // gives 12, which formats as "12.00".
                xGroup.SetAttribute("usagetime", string.Format("{0:0.00}", level.UsageLevel * 24));
                // Setting the same attribute a second time replaces the earlier value, so the text
                // that goes out is whatever ConvertDouble returns for these hours and this display
                // header.
                xGroup.SetAttribute("usagetime", ConvertDouble(level.UsageLevel * 24, display));

                // invariant usage time
                xGroup.SetAttribute("usagetime_invariant", Convert.ToString(Math.Round(Convert.ToDouble(level.UsageLevel * 24), 2), System.Globalization.NumberFormatInfo.InvariantInfo));
                // The culture-independent copy is rounded to two decimals and always uses a period
                // as the decimal separator. For example, a level of 0.123 gives 2.952 hours, which
                // is sent as "2.95" whatever the server's culture.
                xGroups.AppendChild(xGroup);
            }

            xULM.AppendChild(xMessage);
            xULM.AppendChild(xGroups);
            xDoc.AppendChild(xULM);
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildUserMessages

        /// <summary>
        /// Answers an add-user request with the new user's id as the text of a parameter element.
        /// That element sits under the root next to the message element and carries no name
        /// attribute.
        /// </summary>
        public static string BuildUserAddedMessage(int userID)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.UserAddedMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParam = xDoc.CreateElement(ParamName);
            xParam.InnerText = Convert.ToString(userID);
            xULM.AppendChild(xParam);
            return xDoc.OuterXml;
        }

        /// <summary>
        /// Sends each user field as a parameter element whose name attribute gives the field,
        /// inside a parameters element. The projects and groups elements follow as further children
        /// of the root, projects first.
        /// </summary>
        public static string BuildUserDetailsMessage(User user)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.UserDetailsMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParameters = xDoc.CreateElement(ParametersName);
            xULM.AppendChild(xParameters);

            var xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "userid");
            xParameter.InnerText = user.ID.ToString();
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "user_name");
            xParameter.InnerText = user.UserName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "first_name");
            xParameter.InnerText = user.FirstName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "last_name");
            xParameter.InnerText = user.LastName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "display_name");
            // Formatting through string.Format turns a null field into empty text. The fields that
            // are assigned directly, such as user name, first and last name and description, are
            // passed through as they are.
            xParameter.InnerText = string.Format("{0}", user.DisplayName);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "title");
            xParameter.InnerText = string.Format("{0}", user.Title);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "department");
            xParameter.InnerText = string.Format("{0}", user.Department);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "phone_number");
            xParameter.InnerText = string.Format("{0}", user.PhoneNumber);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "description");
            xParameter.InnerText = user.Description;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "office");
            xParameter.InnerText = string.Format("{0}", user.Office);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "email");
            xParameter.InnerText = string.Format("{0}", user.Email);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement(ParamName);
            xParameter.SetAttribute("name", "enabled");
            // The stored flag is a character, and only '1' counts as enabled. Any other value,
            // including '0', is sent as "false".
            xParameter.InnerText = (user.IsValid == '1') ? "true" : "false";
            xParameters.AppendChild(xParameter);

            // The projects element is written only when the user's project list is not null. A
            // non-null empty list still produces an empty projects element, and the default
            // project id is added only when a default project is set.
            if (user.Projects != null)
            {
                var xProjects = xDoc.CreateElement(ProjectsName);
                if (!(user.DefaultProject is null))
                    xProjects.SetAttribute("default_project_id", user.DefaultProject.ID.ToString());
                xULM.AppendChild(xProjects);

                foreach (var project in user.Projects)
                {
                    var xProject = xDoc.CreateElement(ProjectName);
                    xProject.SetAttribute("id", project.ID.ToString());
                    xProject.SetAttribute("name", project.ProjectName);
                    xProjects.AppendChild(xProject);
                }
            }

            // Groups follow the same rule as projects: the element is written only for a non-null
            // list, and the default group id is added only when a default group exists.
            if (user.Groups != null)
            {
                var xGroups = xDoc.CreateElement(GroupsName);
                if (!(user.DefaultGroup is null))
                    xGroups.SetAttribute("default_group_id", user.DefaultGroup.ID.ToString());
                xULM.AppendChild(xGroups);

                foreach (var group in user.Groups)
                {
                    var xGroup = xDoc.CreateElement(GroupName);
                    xGroup.SetAttribute("id", group.ID.ToString());
                    xGroup.SetAttribute("name", group.GroupName);
                    xGroups.AppendChild(xGroup);
                }
            }

            return xDoc.OuterXml;
        }

        /// <summary>
        /// Carries the same user fields as BuildUserDetailsMessage and the same message type, but
        /// each field is an element named after the field itself rather than a parameter element
        /// with a name attribute. The customer name is used only to look up the projects the user
        /// reaches through groups.
        /// </summary>
        public static string BuildUserDetails2Message(User user, string customerName)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.UserDetailsMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParameters = xDoc.CreateElement(ParametersName);
            xULM.AppendChild(xParameters);

            var xParameter = xDoc.CreateElement("userid");
            xParameter.InnerText = user.ID.ToString();
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("user_name");
            xParameter.InnerText = user.UserName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("first_name");
            xParameter.InnerText = user.FirstName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("last_name");
            xParameter.InnerText = user.LastName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("display_name");
            xParameter.InnerText = string.Format("{0}", user.DisplayName);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("title");
            xParameter.InnerText = string.Format("{0}", user.Title);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("department");
            xParameter.InnerText = string.Format("{0}", user.Department);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("phone_number");
            xParameter.InnerText = string.Format("{0}", user.PhoneNumber);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("description");
            xParameter.InnerText = user.Description;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("office");
            xParameter.InnerText = string.Format("{0}", user.Office);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("email");
            xParameter.InnerText = string.Format("{0}", user.Email);
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("enabled");
            xParameter.InnerText = (user.IsValid == '1') ? "true" : "false";
            xParameters.AppendChild(xParameter);

            // The projects element is created when either the user's own projects or the
            // group-derived projects are non-null. ProjectsByGroups is evaluated again at each
            // place it appears here.
            if (user.Projects != null || user.ProjectsByGroups(customerName) != null)
            {
                var xProjects = xDoc.CreateElement(ProjectsName);
                if (!(user.DefaultProject is null))
                    xProjects.SetAttribute("default_project_id", user.DefaultProject.ID.ToString());
                xULM.AppendChild(xProjects);

                if (user.Projects != null)
                {
                    foreach (var project in user.Projects)
                    {
                        var xProject = xDoc.CreateElement(ProjectName);
                        xProject.SetAttribute("id", project.ID.ToString());
                        xProject.SetAttribute("name", project.ProjectName);

                        //delete_enabled = true
                        xProject.SetAttribute("delete_enabled", "1");

                        xProjects.AppendChild(xProject);
                    }
                }

                // Each group-derived item is a pair: Item1 is the project and Item2 is the group
                // that grants it, whose name goes into group_name. These entries are marked "0".
                // Nothing removes duplicates, so a project found in both lists appears twice.
                if (user.ProjectsByGroups(customerName) != null)
                {
                    foreach (var projectItem in user.ProjectsByGroups(customerName))
                    {
                        var xProject = xDoc.CreateElement(ProjectName);
                        xProject.SetAttribute("id", projectItem.Item1.ID.ToString());
                        xProject.SetAttribute("name", projectItem.Item1.ProjectName);
                        xProject.SetAttribute("group_name", projectItem.Item2.GroupName);

                        //delete_enabled = false
                        xProject.SetAttribute("delete_enabled", "0");

                        xProjects.AppendChild(xProject);
                    }
                }
            }

            // The groups section is the same as in BuildUserDetailsMessage: it is written only for
            // a non-null list, with the default id added when a default group is set.
            if (user.Groups != null)
            {
                var xGroups = xDoc.CreateElement(GroupsName);
                if (!(user.DefaultGroup is null))
                    xGroups.SetAttribute("default_group_id", user.DefaultGroup.ID.ToString());
                xULM.AppendChild(xGroups);

                foreach (var group in user.Groups)
                {
                    var xGroup = xDoc.CreateElement(GroupName);
                    xGroup.SetAttribute("id", group.ID.ToString());
                    xGroup.SetAttribute("name", group.GroupName);
                    xGroups.AppendChild(xGroup);
                }
            }

            return xDoc.OuterXml;
        }

        #endregion

        #region BuildGroupDetails

        /// <summary>
        /// Puts the group's id, name and enabled flag as named elements under a parameters element.
        /// When the group has a non-null parent list, a PARENT_GROUPS element is added with one
        /// GROUP element per parent.
        /// </summary>
        public static string BuildGroupDetailsMessage(Group group)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.GroupDetailsMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParameters = xDoc.CreateElement(ParametersName);
            xULM.AppendChild(xParameters);

            var xParameter = xDoc.CreateElement("group_id");
            xParameter.InnerText = group.ID.ToString();
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("group_name");
            xParameter.InnerText = group.GroupName;
            xParameters.AppendChild(xParameter);

            xParameter = xDoc.CreateElement("enabled");
            xParameter.InnerText = (group.IsValid == '1') ? "true" : "false";
            xParameters.AppendChild(xParameter);

            if (group.ParentGroups != null)
            {
                var xParentGroups = xDoc.CreateElement("PARENT_GROUPS");
                xULM.AppendChild(xParentGroups);

                foreach (var parentGroup in group.ParentGroups)
                {
                    string parentId;
                    string parentName;
                    // The built-in group that holds all groups is not sent with its real id. It
                    // appears as id "root" with the name "Groups", and every other parent keeps
                    // its id and name.
                    if (parentGroup.ID == GroupRepository.BravaTiaAllGroupsGroup.ID)
                    {
                        parentId = "root";
                        parentName = "Groups";
                    }
                    else
                    {
                        parentId = parentGroup.ID.ToString();
                        parentName = parentGroup.GroupName;
                    }

                    var xParentGroup = xDoc.CreateElement("GROUP");
                    xParentGroup.SetAttribute("id", parentId);
                    xParentGroup.SetAttribute("name", parentName);
                    xParentGroups.AppendChild(xParentGroup);
                }
            }
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildGroupAddedMessage

        /// <summary>
        /// Here the parameter carries the name "group_id" and sits directly under the root, beside
        /// the message element.
        /// </summary>
        public static string BuildGroupAddedMessage(int groupID)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.GroupAddedMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParam = xDoc.CreateElement(ParamName);
            xParam.SetAttribute("name", "group_id");
            xParam.InnerText = Convert.ToString(groupID);
            xULM.AppendChild(xParam);
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildProjectAddedMessage

        /// <summary>
        /// Unlike the user and group added replies, the project_id parameter is appended inside the
        /// message element itself.
        /// </summary>
        public static string BuildProjectAddedMessage(int projectID)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.ProjectAddedMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParam = xDoc.CreateElement(ParamName);
            xParam.SetAttribute("name", "project_id");
            xParam.InnerText = Convert.ToString(projectID);
            xMessage.AppendChild(xParam);
            return xDoc.OuterXml;
        }

        /// <summary>
        /// Uses the same message type as the success case. The only payload is an err_msg parameter
        /// inside the message element, so a reader tells the two cases apart by which parameter
        /// name is present.
        /// </summary>
        public static string BuildProjectAddedErrorMessage(int projectID, string errorMessage)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.ProjectAddedMessage.ToString());
            xULM.AppendChild(xMessage);

            var xParam = xDoc.CreateElement(ParamName);
            xParam.SetAttribute("name", "err_msg");
            xParam.InnerText = errorMessage;

            xMessage.AppendChild(xParam);
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildPriorityTypeListMessage

        /// <summary>
        /// Lists every name of the ProjectPriority enum as a TYPE element under PRIORITIES.
        /// Enum.GetNames returns the names sorted by their underlying values, so that is the order
        /// sent.
        /// </summary>
        public static string BuildPriorityTypeListMessage()
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.PriorityTypeList.ToString());
            xULM.AppendChild(xMessage);

            var xPriorities = xDoc.CreateElement("PRIORITIES");
            xULM.AppendChild(xPriorities);

            foreach (var type in Enum.GetNames(typeof(ProjectPriority)))
            {
                var xPriority = xDoc.CreateElement("TYPE");
                xPriorities.AppendChild(xPriority);
                xPriority.SetAttribute("name", type);
            }

            return xDoc.OuterXml;
        }

        /// <summary>
        /// Builds the same shape as the priority list, using SPACES and SPACE elements, with one
        /// entry per ProjectSource enum name.
        /// </summary>
        public static string BuildCreatedInListMessage()
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.CreatedInListMessage.ToString());
            xULM.AppendChild(xMessage);

            var xPriorities = xDoc.CreateElement("SPACES");
            xULM.AppendChild(xPriorities);

            foreach (var type in Enum.GetNames(typeof(ProjectSource)))
            {
                var xPriority = xDoc.CreateElement("SPACE");
                xPriorities.AppendChild(xPriority);
                xPriority.SetAttribute("name", type);
            }

            return xDoc.OuterXml;
        }

        #endregion

        #region BuildProjectDeletedMessage

        /// <summary>
        /// Sends only the root and the message element, with no payload.
        /// </summary>
        public static string BuildProjectDeletedMessage()
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.ProjectDeletedMessage.ToString());
            xULM.AppendChild(xMessage);
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildServersListXML

        /// <summary>
        /// Writes one Server element per license server directly under the root, in list order. The
        /// list itself must not be null, because foreach over a null list throws.
        /// </summary>
        public static string BuildConfiguredServersMessage(IList<LicenseServer> serversList)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.LicenseServersListMessage.ToString());
            xULM.AppendChild(xMessage);

            foreach (var server in serversList)
            {
                var xServer = xDoc.CreateElement("Server");
                xServer.SetAttribute("id", server.ID.ToString());
                // A null description is sent as an empty name. Otherwise it is trimmed first.
                if (server.Description != null)
                    xServer.SetAttribute("name", server.Description.Trim());
                else
                    xServer.SetAttribute("name", "");
                // Each host is written as port@hostname and the hosts are joined with ", ". For
                // example, port 27000 on lic1 and port 27001 on lic2 give "27000@lic1,
                // 27001@lic2". A null or empty host list gives "".
                if (server.LMHosts != null && server.LMHosts.Count > 0)
                {
                    var hosts = new List<string>();
                    foreach (var host in server.LMHosts)
                    {
                        hosts.Add(string.Format("{0}@{1}", host.Port, host.Hostname));
                    }
                    xServer.SetAttribute("hosts", string.Join(", ", hosts));
                }
                else
                    xServer.SetAttribute("hosts", "");

                // Like the description, a null time zone becomes "" and any other value is
                // trimmed.
                if (server.TimeZone != null)
                    xServer.SetAttribute("timezoneid", server.TimeZone.Trim());
                else
                    xServer.SetAttribute("timezoneid", "");
                xServer.SetAttribute("servertype", server.LmType);
                xULM.AppendChild(xServer);
            }
            return xDoc.OuterXml;
        }

        #endregion

        #region BuildWorkingHoursMessage
        /// <summary>
        /// Writes one parameter per day, named by the day's name and holding whether it is a work
        /// day. After the loop come the start, end and first_day parameters, all as children of the
        /// root.
        /// </summary>
        public static string BuildWorkingHoursMessage(IList<JALDERENWeekDay> days, DayOfWeek firstDayOfWeek)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.WorkingHoursMessage.ToString());
            xULM.AppendChild(xMessage);

            // These defaults are used only when no day in the list is a work day.
            string FromHour = "08:00";
            string ToHour = "08:00";
            foreach (JALDERENWeekDay day in days)
            {
                // The hours are overwritten on every work day, so the last work day in the list
                // decides start and end. Dots become colons, so "09.30" is sent as "09:30".
                if (day.IsWorkDay == '1')
                {
                    FromHour = day.FromHour.Replace(".", ":");
                    ToHour = day.ToHour.Replace(".", ":");
                }
                var xParam = xDoc.CreateElement(ParamName);
                xParam.SetAttribute("name", day.DayName);
                // Convert.ToString on a bool gives "True" or "False", capitalised, unlike the
                // lower-case "true" and "false" used for the enabled flags.
                xParam.InnerText = Convert.ToString(day.IsWorkDay == '1');
                xULM.AppendChild(xParam);
            }
            XmlElement xParam1 = xDoc.CreateElement("PARAM");
            xParam1.SetAttribute("name", "start");
            xParam1.InnerText = FromHour;
            xULM.AppendChild(xParam1);

            XmlElement xParam2 = xDoc.CreateElement("PARAM");
            xParam2.SetAttribute("name", "end");
            xParam2.InnerText = ToHour;
            xULM.AppendChild(xParam2);

            xParam2 = xDoc.CreateElement("PARAM");
            xParam2.SetAttribute("name", "first_day");
            // DayOfWeek.ToString gives the English enum name, such as "Monday".
            xParam2.InnerText = firstDayOfWeek.ToString();
            xULM.AppendChild(xParam2);
            return xDoc.OuterXml;
        }

        #endregion

        #region MessageDispatcherBuilders
        /// <summary>
        /// The error text becomes the inner text of the message element that AddMessage creates.
        /// The caller gets the context itself and turns it into a string with AsString.
        /// </summary>
        public static XmlUlmContext BuildErrorMessageContext(string errorMessage)
        {
            var context = CreateContext();

            var xParam = context.Ulm.AddMessage(MessageTypes.ErrorMessage);
            xParam.Element.InnerText = errorMessage;

            return context;
        }


        public static string BuildErrorMessage(string errorMessage)
        {
            return BuildErrorMessageContext(errorMessage).AsString();
        }

        /// <summary>
        /// The warning text is the message element's own content, with no parameter elements.
        /// </summary>
        public static string BuildWarningMessage(string warningMessage) 
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.WarningMessage.ToString());
            xMessage.InnerText = warningMessage;
            xULM.AppendChild(xMessage);
            return xDoc.OuterXml;
        }

        /// <summary>
        /// The message element itself stays empty. Each string becomes the text of an unnamed
        /// parameter element under the root, in list order, and an empty list leaves only the
        /// message element.
        /// </summary>
        public static string BuildErrorMessage(List<string> paramList)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.ErrorMessage.ToString());
            xULM.AppendChild(xMessage);
            XmlElement xParamElement;
            foreach (string paramName in paramList)
            {
                xParamElement = xDoc.CreateElement(ParamName);
                xParamElement.InnerText = paramName;
                xULM.AppendChild(xParamElement);
            }
            return xDoc.OuterXml;
        }

        /// <summary>
        /// For each pair, Item1 becomes the element name and Item2 its text. Item1 must therefore
        /// be a valid XML name, or CreateElement throws. A null list adds only the message element
        /// holding the error text.
        /// </summary>
        public static string BuildErrorMessage(string errorMessage, List<Tuple<string, string>> paramList)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.ErrorMessage.ToString());
            xMessage.InnerText = errorMessage;
            xULM.AppendChild(xMessage);
            if (paramList != null)
            {
                XmlElement xParamElement;
                foreach (var paramItem in paramList)
                {
                    xParamElement = xDoc.CreateElement(paramItem.Item1);
                    xParamElement.InnerText = paramItem.Item2;
                    xULM.AppendChild(xParamElement);
                }
            }
            return xDoc.OuterXml;
        }

        /// <summary>
        /// A null message text is written as an empty string, so the parameterless
        /// BuildSuccessMessage overload yields an empty success message element.
        /// </summary>
        public static XmlUlmContext BuildSuccessMessageContext(string messageText = null)
        {
            var context = CreateContext();

            var xParam = context.Ulm.AddMessage(MessageTypes.SuccessMessage);
            xParam.Element.InnerText = messageText ?? string.Empty;

            return context;
        }


        public static string BuildSuccessMessage()
        {
            return BuildSuccessMessageContext().AsString();
        }
        public static string BuildSuccessMessage(string message)
        {
            return BuildSuccessMessageContext(message).AsString();
        }
        /// <summary>
        /// The message type is chosen by the caller. The is_export flag is always "True", and the
        /// link is the message element's text.
        /// </summary>
        public static string BuildExportMessage(MessageTypes type, string linkURL)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, type.ToString());
            xMessage.SetAttribute("is_export", "True");
            xMessage.InnerText = linkURL;
            xULM.AppendChild(xMessage);

            return xDoc.OuterXml;
        }


        /// <summary>
        /// Both permission container elements are always written. Each stays empty when its list is
        /// absent, as decided by IsNull.
        /// </summary>
        public static string BuildFullPermissionsListMessage(IList<Permission> lstPerEntityPerm, IList<Permission> lstPerFeaturePerm)
        {
            var xDoc = new XmlDocument();
            var xULM = xDoc.CreateElement(UlmName);
            xDoc.AppendChild(xULM);
            var xMessage = xDoc.CreateElement(MessageName);
            xMessage.SetAttribute(TypeAttribute, MessageTypes.AllPermissionsMessage.ToString());
            xULM.AppendChild(xMessage);

            var xPerEntityPermList = xDoc.CreateElement("PERENTITY_PERMISSIONS");
            xULM.AppendChild(xPerEntityPermList);

            if (!lstPerEntityPerm.IsNull())
            {
                foreach (Permission perm in lstPerEntityPerm)
                {
                    var xPerEntityPerm = xDoc.CreateElement("PERENTITY_PERMISSION");
                    xPerEntityPerm.SetAttribute("name", perm.Name);

                    // value_exists is added only when the flag is '1'. Because char.ToString is
                    // used, the value written is always "1".
                    if (perm.IsValueExists == '1')
                        xPerEntityPerm.SetAttribute("value_exists", perm.IsValueExists.ToString());

                    xPerEntityPermList.AppendChild(xPerEntityPerm);
                }
            }

            var xPerFeaturePermList = xDoc.CreateElement("PERFEATURE_PERMISSIONS");
            xULM.AppendChild(xPerFeaturePermList);

            if (!lstPerFeaturePerm.IsNull())
            {
                foreach (Permission perm in lstPerFeaturePerm)
                {
                    // Per-feature permissions carry their units and help text as attributes, in
                    // addition to the name.
                    var xPerFeaturePerm = xDoc.CreateElement("PERFEATURE_PERMISSION");
                    xPerFeaturePerm.SetAttribute("name", perm.Name);
                    xPerFeaturePerm.SetAttribute("units", perm.Units);
                    xPerFeaturePerm.SetAttribute("help", perm.Help);
                    xPerFeaturePermList.AppendChild(xPerFeaturePerm);
                }
            }

            return xDoc.OuterXml;
        }
        #endregion
    }
}
