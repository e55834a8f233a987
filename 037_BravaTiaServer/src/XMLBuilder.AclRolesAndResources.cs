/*
 * Turns user, group, role, resource and permission data into reply strings for clients. Almost
 * every method builds a new XmlDocument with the same frame: a ULM root, a MESSAGE child whose
 * type attribute is a MessageTypes member name, and then one payload section. The method returns
 * the document's OuterXml. BuildChildGroupsJson is the exception: it writes JSON text by hand for
 * a group tree. The methods share no state and need no call order; each depends only on its
 * arguments and, for the role list, the licensing manager. Inputs are typed domain objects or
 * untyped query rows read by column position.
 */
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Shared.Enums;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Builds the GetUsersResult reply for one page of users. Each user becomes a USER element
        /// with every attribute always present: text fields are trimmed, and a null field becomes
        /// an empty string. Clients can therefore read any attribute without checking for it. When
        /// isExport is set, the total count is left out and each user's group and project names are
        /// added instead.
        /// </summary>
        public static string BuildUserForPageMessage(IList<User> users, long countUsers, bool isExport)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // The ULM root holds MESSAGE, the optional total, and USERS as siblings, in that
            // order.
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            // ToString on the enum gives the member name, for example "GetUsersResult". The type
            // attribute carries that name.
            messageXMLElement.SetAttribute("type", MessageTypes.GetUsersResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // The count element is named lowercase "total", unlike the "TOTAL" element in the
            // resources page reply. Readers of each message must match the exact name. It is
            // written only for paged views, not for exports.
            if (!isExport)
            {
                //Count XML Element
                XmlElement countXMLElement = xmlDoc.CreateElement("total");
                countXMLElement.InnerXml = countUsers.ToString();
                rootXMLElement.AppendChild(countXMLElement);
            }

            // Users XML Element
            XmlElement usersXMLElement = xmlDoc.CreateElement("USERS");
            rootXMLElement.AppendChild(usersXMLElement);

            // The users list is enumerated without a null check, so callers must pass a list,
            // which may be empty. An empty list gives an empty USERS element.
            foreach (User u in users)
            {
                XmlElement userXMLElement = xmlDoc.CreateElement("USER");
                // A user without an ID still gets an id attribute, set to an empty string rather
                // than left out.
                if (u.ID.HasValue)
                {
                    userXMLElement.SetAttribute("id", u.ID.Value.ToString());
                }
                else
                {
                    userXMLElement.SetAttribute("id", "");
                }
                // Each field below uses the same pattern: a non-null value is trimmed, and null
                // becomes "". For example, a user name of "  jdoe " is written as "jdoe".
                if (u.UserName != null)
                {
                    userXMLElement.SetAttribute("username", u.UserName.Trim());
                }
                else
                {
                    userXMLElement.SetAttribute("username", "");
                }

                if (u.FirstName != null)
                {
                    userXMLElement.SetAttribute("first_name", u.FirstName.Trim());
                }
                else {
                    userXMLElement.SetAttribute("first_name", "");
                }

                if (u.LastName != null)
                {
                    userXMLElement.SetAttribute("last_name", u.LastName.Trim());
                }
                else {
                    userXMLElement.SetAttribute("last_name", "");
                }

                if (u.Department != null)
                {
                    userXMLElement.SetAttribute("department", u.Department.Trim());
                }
                else {
                    userXMLElement.SetAttribute("department", "");
                }

                if (u.DisplayName != null)
                {
                    userXMLElement.SetAttribute("display_name", u.DisplayName.Trim());
                }
                else {
                    userXMLElement.SetAttribute("display_name", "");
                }

                if (u.Title != null)
                {
                    userXMLElement.SetAttribute("title", u.Title.Trim());
                }
                else {
                    userXMLElement.SetAttribute("title", "");
                }

                if (u.PhoneNumber != null)
                {
                    userXMLElement.SetAttribute("phone", u.PhoneNumber.Trim());
                }
                else {
                    userXMLElement.SetAttribute("phone", "");
                }

                if (u.Office != null)
                {
                    userXMLElement.SetAttribute("office", u.Office.Trim());
                }
                else {
                    userXMLElement.SetAttribute("office", "");
                }

                if (u.Description != null)
                {
                    userXMLElement.SetAttribute("description", u.Description.Trim());
                }
                else {
                    userXMLElement.SetAttribute("description", "");
                }

                if (u.Email != null)
                {
                    userXMLElement.SetAttribute("email", u.Email.Trim());
                }
                else {
                    userXMLElement.SetAttribute("email", "");
                }

                // IsValid is a nullable char. Only '1' maps to bool.TrueString ("True"). Any other
                // character maps to "False", and a missing value gives "".
                if (u.IsValid.HasValue)
                {
                    if (u.IsValid == '1')
                    {
                        userXMLElement.SetAttribute("enabled", bool.TrueString);
                    }
                    else
                    {
                        userXMLElement.SetAttribute("enabled", bool.FalseString);
                    }
                }
                else
                {
                    userXMLElement.SetAttribute("enabled", "");
                }

                // Both the default group and its name must be non-null to write the name. Either
                // one missing gives "".
                if (u.DefaultGroup != null && u.DefaultGroup.GroupName != null)
                {
                    userXMLElement.SetAttribute("default_group", u.DefaultGroup.GroupName);
                }
                else {
                    userXMLElement.SetAttribute("default_group", "");
                }

                if (u.DefaultProject != null && u.DefaultProject.ProjectName != null)
                {
                    userXMLElement.SetAttribute("default_project", u.DefaultProject.ProjectName);
                }
                else {
                    userXMLElement.SetAttribute("default_project", "");
                }

                // The export attributes are added only when the collections are non-empty. Unlike
                // the fields above, they are left out entirely rather than written as "".
                if (isExport)
                {
                    if (u.Groups != null && u.Groups.Count > 0)
                    {
                        // Group names are joined with a pipe. For example, groups "Sales" and
                        // "Ops" give export_groups="Sales|Ops". A name that itself contains "|"
                        // cannot be told apart after joining.
                        userXMLElement.SetAttribute("export_groups", string.Join("|",u.Groups.Select(g => g.GroupName)));                        
                    }

                    if(u.Projects != null && u.Projects.Count > 0)
                    {
                        userXMLElement.SetAttribute("export_projects",string.Join("|", u.Projects.Select(p => p.ProjectName)));
                    }
                }

                // Users are appended in the order of the input list, so the caller's sort order is
                // kept in the reply.
                usersXMLElement.AppendChild(userXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the CountUsersResult reply, which carries only the number of users in a COUNT
        /// element after MESSAGE.
        /// </summary>
        public static string BuildCountUserForPageMessage(long numberOfUsers)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.CountUsersResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            //Count XML Element
            XmlElement countXMLElement = xmlDoc.CreateElement("COUNT");
            // Assigning a number's string through InnerXml yields a plain text node, because
            // digits and a minus sign contain no markup.
            countXMLElement.InnerXml = numberOfUsers.ToString();
            rootXMLElement.AppendChild(countXMLElement);

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a JSON array of groups for a tree view by appending text, not by using a
        /// serializer. With isRoot, the array becomes the children of one synthetic "Groups" node
        /// that cannot be edited or selected. Every group name must be non-null, because Replace is
        /// called on it directly.
        /// </summary>
        public static string BuildChildGroupsJson(IList<DAL.Domain.Group> groups, bool isRoot)
        {
            // The buffer starts with the opening bracket of the group array. In the root case, the
            // wrapper text is placed in front of that bracket.
            System.Text.StringBuilder json = new System.Text.StringBuilder("[");
            if (isRoot)
            {
                // Inserting at index 0 puts the wrapper before the "[" already in the buffer. The
                // result starts as [{ ..."children":[ and the closing "]}]" is appended after the
                // loop.
                json.Insert(0, "[{ \"name\" : \"Groups\", \"groupid\" : \"root\", \"expanded\" : true, \"can_edit\" : false, \"enabled\" : true, \"selectable\": false, \"children\":");
            }

            bool isFirst = true;
            // isFirst controls comma placement: a comma is written before every group except the
            // first, so the array has no trailing comma.
            bool isEditable = true;
            foreach (DAL.Domain.Group g in groups)
            {
                // Only the group whose ID equals the everyone group's ID gets can_edit false.
                // Every other group is editable.
                isEditable = g.ID != BravaTia.Server.DAL.Repositories.GroupRepository.BravaTiaEveryoneGroup.ID;

                // Backslashes are doubled before quotes are escaped. The backslashes added for
                // quotes must not be doubled again. For example, a"b becomes a\"b. In the reverse
                // order it would become a\\"b and end the string early.
                string groupName = g.GroupName.Replace("\\","\\\\");
                groupName = groupName.Replace("\"", "\\\"");

                // AppendLine adds newlines between properties, which JSON allows as whitespace.
                if (!isFirst) json.Append(",");
                json.AppendLine("{");
                json.Append("\"groupid\": \"");
                json.Append(Convert.ToString(g.ID));
                json.AppendLine("\",");

                json.Append("\"name\":\"");
                json.Append(groupName);
                json.AppendLine("\",");

                json.AppendLine("\"iconCls\":\"folder\",");
                // bool.ToString gives "True" or "False". Lowering it produces the JSON literals
                // true and false.
                json.AppendLine("\"can_edit\" : " + (isEditable).ToString().ToLower() + ",");
                // A group is shown as enabled only when IsValid is the character '1'.
                json.AppendLine("\"enabled\" : " + (g.IsValid == '1').ToString().ToLower() + ",");
                json.Append("\"selectable\": true");
                json.Append("}");
                isFirst = false;
            }
            // With no groups, the output is "[]". In the root case it is the wrapper with an empty
            // children array.
            json.Append("]");

            // Closes the synthetic root object and the outer array opened by the inserted prefix.
            if (isRoot)
            {
                json.AppendLine("}]");
            }

            return json.ToString();
        }

        /// <summary>
        /// Builds the UserAuthenticationResult reply: the session ID, the user name and the user ID
        /// appear as three sibling elements after MESSAGE. The header is required, and the method
        /// throws ArgumentNullException before building anything if it is missing.
        /// </summary>
        public static string BuildUserAuthenticationMessage(string sessionID, UserHeader userHeader)
        {
            if (userHeader == null)
            {
                throw new ArgumentNullException("userHeader");
            }

            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.UserAuthenticationResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            XmlElement sessionIDXMLElement = xmlDoc.CreateElement("SESSIONID");
            // The session ID goes through InnerXml, so its text is parsed as XML content rather
            // than escaped.
            sessionIDXMLElement.InnerXml = sessionID;
            rootXMLElement.AppendChild(sessionIDXMLElement);

            sessionIDXMLElement = xmlDoc.CreateElement("USERNAME");
            // The same variable is reused for each element. The user name goes through InnerText,
            // so characters such as < or & are escaped in the output.
            sessionIDXMLElement.InnerText = userHeader.UserName;
            rootXMLElement.AppendChild(sessionIDXMLElement);

            sessionIDXMLElement = xmlDoc.CreateElement("USERID");
            // Convert.ToString gives the ID's text. A null ID gives an empty string, so USERID is
            // then empty.
            sessionIDXMLElement.InnerXml = Convert.ToString(userHeader.ID);
            rootXMLElement.AppendChild(sessionIDXMLElement);

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetUserResult reply. CHECK is always "OK". AUTHENTICATION_ID follows only
        /// when a non-blank value is supplied.
        /// </summary>
        public static string BuildUserMessage(UserHeader userHeader, string authenticationID)
        {
            if (userHeader == null)
            {
                throw new ArgumentNullException("userHeader");
            }

            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetUserResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Check XML element.
            XmlElement checkXMLElement = xmlDoc.CreateElement("CHECK");
            // The fixed "OK" text is set unconditionally. Whatever the caller knows about failure
            // is not reflected in this element.
            checkXMLElement.InnerXml = "OK";
            rootXMLElement.AppendChild(checkXMLElement);

            // A null, empty or whitespace-only ID leaves the element out altogether rather than
            // writing an empty element.
            if (!string.IsNullOrWhiteSpace(authenticationID))
            {
                XmlElement authenticationIDXMLElement = xmlDoc.CreateElement("AUTHENTICATION_ID");
                authenticationIDXMLElement.InnerXml = authenticationID;
                rootXMLElement.AppendChild(authenticationIDXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetUserRolesResult reply. Each role becomes a ROLE element with id, name and
        /// description. A null list gives an empty ROLES element instead of an exception.
        /// </summary>
        public static string BuildUserRolesMessage(IList<DAL.ACL.Domain.Role> roleList)
        {
            XmlDocument xmlDoc = new XmlDocument();
            
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetUserRolesResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Roles XML Element
            XmlElement rolesXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(rolesXMLElement);

            // Because of this guard, a null role list and an empty one produce the same XML.
            if (roleList != null)
            {
                foreach (DAL.ACL.Domain.Role r in roleList)
                {
                    XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

                    // The ID is written without a null check, which assumes ID's ToString does not
                    // fail. Trim has no effect on typical numeric text.
                    roleXMLElement.SetAttribute("id", r.ID.ToString().Trim());
                    if (r.Name != null)
                    {
                        roleXMLElement.SetAttribute("name", r.Name.Trim());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("name", "");
                    }
                    if (r.Description != null)
                    {
                        roleXMLElement.SetAttribute("description", r.Description.Trim());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("description", "");
                    }

                    rolesXMLElement.AppendChild(roleXMLElement);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetRolesParentsResult reply with the same ROLE layout as the user roles
        /// reply. Only the message type differs, so clients can parse both the same way.
        /// </summary>
        public static string BuildRoleParentsMessage(IList<DAL.ACL.Domain.Role> roleList)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            // The message type is the only thing that tells this reply apart from the user roles
            // reply.
            messageXMLElement.SetAttribute("type", MessageTypes.GetRolesParentsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Roles XML Element
            XmlElement parentsXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(parentsXMLElement);

            if (roleList != null)
            {
                foreach (DAL.ACL.Domain.Role r in roleList)
                {
                    XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

                    roleXMLElement.SetAttribute("id", r.ID.ToString().Trim());
                    if (r.Name != null)
                    {
                        roleXMLElement.SetAttribute("name", r.Name.Trim());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("name", "");
                    }
                    if (r.Description != null)
                    {
                        roleXMLElement.SetAttribute("description", r.Description.Trim());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("description", "");
                    }

                    parentsXMLElement.AppendChild(roleXMLElement);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Lists roles for one user from raw query rows. Each row must be an object array read by
        /// position: column 0 is the id, column 1 the name, and column 2 a non-null marker when the
        /// user holds the role. belong is "1" when that marker is present and "0" otherwise.
        /// </summary>
        public static string BuildGetInfoRolesWithUser(IList queryResult)
        {
            XmlElement rolesXMLElement;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetInfoRolesWithUserResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Roles XML element.
            rolesXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(rolesXMLElement);

            // The foreach casts each row to object[], so a row of any other type throws
            // InvalidCastException. A row with fewer than three entries throws
            // IndexOutOfRangeException.
            foreach (object[] queryResultEntry in queryResult)
            {
                XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

                // A null id or name becomes an empty attribute; otherwise the value's text is
                // trimmed.
                if (queryResultEntry[0] != null)
                {
                    roleXMLElement.SetAttribute("id", queryResultEntry[0].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("id", "");
                }
                if (queryResultEntry[1] != null)
                {
                    roleXMLElement.SetAttribute("name", queryResultEntry[1].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("name", "");
                }
                // Only the presence of column 2 matters, not its value. For example, a row {7,
                // "Admin", 7} gives belong="1", and {7, "Admin", null} gives belong="0".
                if (queryResultEntry[2] != null)
                {
                    roleXMLElement.SetAttribute("belong", "1");
                }
                else
                {
                    roleXMLElement.SetAttribute("belong", "0");
                }

                rolesXMLElement.AppendChild(roleXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the same role layout as the user variant, with belong reflecting membership for a
        /// group. Only the message type differs.
        /// </summary>
        public static string BuildGetInfoRolesWithGroup(IList queryResult)
        {
            XmlElement rolesXMLElement;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetInfoRolesWithGroupResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Roles XML element.
            rolesXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(rolesXMLElement);

            // Rows follow the same three-column positional contract as the user variant.
            foreach (object[] queryResultEntry in queryResult)
            {
                XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

                if (queryResultEntry[0] != null)
                {
                    roleXMLElement.SetAttribute("id", queryResultEntry[0].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("id", "");
                }
                if (queryResultEntry[1] != null)
                {
                    roleXMLElement.SetAttribute("name", queryResultEntry[1].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("name", "");
                }
                // Any non-null third column marks the role as belonging to the group.
                if (queryResultEntry[2] != null)
                {
                    roleXMLElement.SetAttribute("belong", "1");
                }
                else
                {
                    roleXMLElement.SetAttribute("belong", "0");
                }

                rolesXMLElement.AppendChild(roleXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Lists resources for a user from four-column query rows: id, name, a membership marker
        /// read only for null or non-null, and an allowed value written as its trimmed text. The
        /// elements are RESOURCE entries under RESOURCES, even though the local variable is named
        /// after roles.
        /// </summary>
        public static string BuildGetInfoResourcesWithUser(IList queryResult)
        {
            XmlElement resourcesXMLElement;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetInfoResourcesWithUserResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML element.
            resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Each row must be an object[] with at least four entries, because index 3 is read for
            // every row.
            foreach (object[] queryResultEntry in queryResult)
            {
                XmlElement roleXMLElement = xmlDoc.CreateElement("RESOURCE");

                if (queryResultEntry[0] != null)
                {
                    roleXMLElement.SetAttribute("id", queryResultEntry[0].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("id", "");
                }
                if (queryResultEntry[1] != null)
                {
                    roleXMLElement.SetAttribute("name", queryResultEntry[1].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("name", "");
                }
                if (queryResultEntry[2] != null)
                {
                    roleXMLElement.SetAttribute("belong", "1");
                }
                else
                {
                    roleXMLElement.SetAttribute("belong", "0");
                }
                // isAllowed passes the value's text through unchanged. A null value gives "",
                // which lets a client tell "no value" apart from an explicit value.
                if (queryResultEntry[3] != null)
                {
                    roleXMLElement.SetAttribute("isAllowed", queryResultEntry[3].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("isAllowed", "");
                }

                resourcesXMLElement.AppendChild(roleXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the KitStatusResult reply from an array whose elements are each a two-entry
        /// object array of resource name and status.
        /// </summary>
        public static string BuildGetStartedPermissionsMessage(object[] response)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            // The message type is KitStatusResult, not a permissions-named type, so clients route
            // this reply by that name.
            messageXMLElement.SetAttribute("type", MessageTypes.KitStatusResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML Element
            XmlElement resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Each element of response is cast to object[]; an element of another type throws
            // InvalidCastException.
            foreach (object[] r in response)
            {
                XmlElement resourceXMLElement = xmlDoc.CreateElement("RESOURCE");
                // Neither entry is checked for null, so a null name or status throws
                // NullReferenceException.
                resourceXMLElement.SetAttribute("name", r[0].ToString());
                resourceXMLElement.SetAttribute("status", r[1].ToString());
                resourcesXMLElement.AppendChild(resourceXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetGroupRolesResult reply. It has the same shape as the user roles reply, but
        /// ROLE elements carry only id and name, with no description.
        /// </summary>
        public static string BuildGroupRolesMessage(IList<DAL.ACL.Domain.Role> roleList)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetGroupRolesResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Roles XML Element
            XmlElement rolesXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(rolesXMLElement);

            if (roleList != null)
            {
                foreach (DAL.ACL.Domain.Role r in roleList)
                {
                    XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

                    // The id is trimmed text, and a null name becomes "", as in the other role
                    // replies.
                    roleXMLElement.SetAttribute("id", r.ID.ToString().Trim());
                    if (r.Name != null)
                    {
                        roleXMLElement.SetAttribute("name", r.Name.Trim());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("name", "");
                    }

                    rolesXMLElement.AppendChild(roleXMLElement);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the group counterpart of the user resources reply, with the same four-column row
        /// contract and the same attributes.
        /// </summary>
        public static string BuildGetInfoResourcesWithGroup(IList queryResult)
        {
            XmlElement resourcesXMLElement;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetInfoResourcesWithGroupResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML element.
            resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Rows must be object arrays of at least four entries, read by position.
            foreach (object[] queryResultEntry in queryResult)
            {
                XmlElement roleXMLElement = xmlDoc.CreateElement("RESOURCE");

                if (queryResultEntry[0] != null)
                {
                    roleXMLElement.SetAttribute("id", queryResultEntry[0].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("id", "");
                }
                if (queryResultEntry[1] != null)
                {
                    roleXMLElement.SetAttribute("name", queryResultEntry[1].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("name", "");
                }
                if (queryResultEntry[2] != null)
                {
                    roleXMLElement.SetAttribute("belong", "1");
                }
                else
                {
                    roleXMLElement.SetAttribute("belong", "0");
                }
                // Column 3 is copied as trimmed text into isAllowed. A null value gives "".
                if (queryResultEntry[3] != null)
                {
                    roleXMLElement.SetAttribute("isAllowed", queryResultEntry[3].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("isAllowed", "");
                }

                resourcesXMLElement.AppendChild(roleXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetControlPanelPermissionsResult reply from a map of resource name to
        /// permission type and an optional restriction reason. Each entry becomes a RESOURCE with
        /// name and status, plus a reason attribute only when a reason is set.
        /// </summary>
        public static string BuildControlPanelPermissionsMessage(ConcurrentDictionary<string, System.Tuple<ACLPermissionType, PermissionRestrictionReason?>> response)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetControlPanelPermissionsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML Element
            XmlElement resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Entries are written in the dictionary's enumeration order, which is not sorted.
            // Clients should find resources by name, not by position.
            foreach (var r in response.Keys)
            {
                XmlElement resourceXMLElement = xmlDoc.CreateElement("RESOURCE");
                resourceXMLElement.SetAttribute("name", r);
                resourceXMLElement.SetAttribute("status", response[r].Item1.ToString());
                // When there is no reason, the reason attribute is left out rather than written
                // empty. A missing attribute means unrestricted.
                if(response[r].Item2.HasValue)
                {
                    // ToString on a nullable enum that has a value gives the member name of the
                    // reason.
                    resourceXMLElement.SetAttribute("reason", response[r].Item2.ToString());
                }
                resourcesXMLElement.AppendChild(resourceXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetLicensePanelPermissionsResult reply: each key and its string value become
        /// the name and status of a RESOURCE, copied unchanged.
        /// </summary>
        public static string BuildGetLicensePanelPermissionsMessage(Dictionary<string, string> response)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetLicensePanelPermissionsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML Element
            XmlElement resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Output order follows the dictionary's own enumeration order. An empty dictionary
            // gives an empty RESOURCES element.
            foreach (var r in response.Keys)
            {
                XmlElement resourceXMLElement = xmlDoc.CreateElement("RESOURCE");
                resourceXMLElement.SetAttribute("name", r);
                resourceXMLElement.SetAttribute("status", response[r]);
                resourcesXMLElement.AppendChild(resourceXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetActiveProductPanelPermissionsResult reply, with the same name/status
        /// layout as the license panel reply.
        /// </summary>
        public static string BuildGetActiveProductsPanelPermissionsMessage(Dictionary<string, string> response)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetActiveProductPanelPermissionsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML Element
            XmlElement resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Each value is copied as the status without changes or null handling.
            foreach (var r in response.Keys)
            {
                XmlElement resourceXMLElement = xmlDoc.CreateElement("RESOURCE");
                resourceXMLElement.SetAttribute("name", r);
                resourceXMLElement.SetAttribute("status", response[r]);
                resourcesXMLElement.AppendChild(resourceXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetRolesResult reply. An IS_LICENSED element reports two licensing flags for
        /// the given customer, then each role appears with id, name, description and enabled.
        /// Unlike the other role replies, names and descriptions are not trimmed here.
        /// </summary>
        public static string BuildRoleListMessage(System.Collections.Generic.IList<DAL.ACL.Domain.Role> rolesList, string custName)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetRolesResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            XmlElement isRolesXMLElement = xmlDoc.CreateElement("IS_LICENSED");
            // The licensing manager is looked up by custName once for each flag. Each flag is
            // written as "True" or "False" through bool.ToString.
            isRolesXMLElement.SetAttribute("licensed", Logic.Licensing.BravaTiaLicensingManager.Instance(custName).IsRolesLicensed.ToString());
            isRolesXMLElement.SetAttribute("license_usage_licensed", Logic.Licensing.BravaTiaLicensingManager.Instance(custName).IsLicenseUsageMonitoringLicensed.ToString());
            rootXMLElement.AppendChild(isRolesXMLElement);

            // Roles XML Element
            XmlElement groupsXMLElement = xmlDoc.CreateElement("ROLES");
            rootXMLElement.AppendChild(groupsXMLElement);

            if (rolesList != null)
            {
                foreach (DAL.ACL.Domain.Role u in rolesList)
                {
                    XmlElement groupXMLElement = xmlDoc.CreateElement("ROLE");
                    groupXMLElement.SetAttribute("id", u.ID.ToString());
                    // The local variables are named for groups, but the elements written are ROLES
                    // and ROLE.
                    if (u.Name != null)
                    {
                        groupXMLElement.SetAttribute("name", u.Name);
                    }
                    else {
                        groupXMLElement.SetAttribute("name", "");
                    }

                    if (u.Description != null)
                    {
                        groupXMLElement.SetAttribute("description", u.Description);
                    }
                    else {
                        groupXMLElement.SetAttribute("description", "");
                    }
                                        
                    // Enabled is written through its own ToString, with no null handling.
                    groupXMLElement.SetAttribute("enabled", u.Enabled.ToString());
                    groupsXMLElement.AppendChild(groupXMLElement);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Lists the names of all ACLPermissionType members except "NONE" as TYPE elements. Clients
        /// can offer these as choices without hard-coding them.
        /// </summary>
        public static string BuildGetPermissionTypeMessage()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetPermissionTypeResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Permissions XML Element
            XmlElement permissionsXMLElement = xmlDoc.CreateElement("PERMISSIONS");
            rootXMLElement.AppendChild(permissionsXMLElement);

            // Enum.GetNames returns the names sorted by their underlying values, so the TYPE order
            // follows the enum's numeric order.
            foreach (string p in System.Enum.GetNames(typeof(ACLPermissionType)))
            {
                // The comparison is exact and case-sensitive, so only a member named exactly
                // "NONE" is skipped.
                if (p != "NONE")
                {
                    XmlElement permissionXMLElement = xmlDoc.CreateElement("TYPE");
                    permissionXMLElement.SetAttribute("name", p);
                    permissionsXMLElement.AppendChild(permissionXMLElement);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Lists a role's resources from four-column query rows: id, name, description, and a
        /// numeric permission that is turned into its ACLPermissionType name.
        /// </summary>
        public static string BuildGetRoleResourcesMessage(IList resources)
        {
            XmlElement resourcesXMLElement;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetRoleResourcesResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Resources XML element.
            resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Each item of resources must be an object[] with at least four entries.
            foreach (object[] queryResultEntry in resources)
            {
                XmlElement roleXMLElement = xmlDoc.CreateElement("RESOURCE");

                if (queryResultEntry[0] != null)
                {
                    roleXMLElement.SetAttribute("id", queryResultEntry[0].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("id", "");
                }
                if (queryResultEntry[1] != null)
                {
                    roleXMLElement.SetAttribute("name", queryResultEntry[1].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("name", "");
                }
                if (queryResultEntry[2] != null)
                {
                    roleXMLElement.SetAttribute("description", queryResultEntry[2].ToString().Trim());
                }
                else
                {
                    roleXMLElement.SetAttribute("description", "");
                }
                // A null permission becomes an empty attribute rather than a default member name.
                if (queryResultEntry[3] != null)
                {
                    // Convert.ToInt32 accepts any convertible numeric or string value. Casting an
                    // int that matches no member still works, and ToString then gives the digits
                    // instead of a name.
                    ACLPermissionType permissionType = (ACLPermissionType)System.Convert.ToInt32(queryResultEntry[3]);
                    roleXMLElement.SetAttribute("permission", permissionType.ToString());
                }
                else
                {
                    roleXMLElement.SetAttribute("permission", "");
                }

                resourcesXMLElement.AppendChild(roleXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetRoleDetailsMessage reply with one ROLE holding only name and description;
        /// there is no id attribute. role must be non-null, because its properties are read without
        /// a check.
        /// </summary>
        public static string BuildGetRoleDetailsMessage(DAL.ACL.Domain.Role role)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetRoleDetailsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Role XML element.
            XmlElement roleXMLElement = xmlDoc.CreateElement("ROLE");

            // The name and description are written untrimmed, and a null value becomes "".
            if (role.Name != null)
            {
                roleXMLElement.SetAttribute("name", role.Name);
            }
            else
            {
                roleXMLElement.SetAttribute("name", "");
            }
            if (role.Description != null)
            {
                roleXMLElement.SetAttribute("description", role.Description);
            }
            else
            {
                roleXMLElement.SetAttribute("description", "");
            }

            // The single ROLE is appended directly under ULM, not inside a ROLES wrapper as in the
            // list replies.
            rootXMLElement.AppendChild(roleXMLElement);

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetResourcesForPageResult reply: the overall count in TOTAL, then the page's
        /// resources with trimmed id, name and description. resourceList must be non-null, because
        /// it is enumerated without a guard.
        /// </summary>
        public static string BuildResourcesForPageMessage(System.Collections.Generic.IList<DAL.ACL.Domain.Resource> resourceList, long numOfResources)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetResourcesForPageResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Total number of resources XML Element
            XmlElement totalXMLElement = xmlDoc.CreateElement("TOTAL");
            // numOfResources is the caller's total across all pages, not this page's length. For
            // example, 45 resources shown in pages of 20 give TOTAL 45 with 20 RESOURCE entries.
            totalXMLElement.InnerXml = numOfResources.ToString().Trim();
            rootXMLElement.AppendChild(totalXMLElement);

            // Resources XML Element
            XmlElement resourcesXMLElement = xmlDoc.CreateElement("RESOURCES");
            rootXMLElement.AppendChild(resourcesXMLElement);

            // Resources keep the caller's order. A null name or description becomes "".
            foreach (BravaTia.Server.DAL.ACL.Domain.Resource r in resourceList)
            {
                XmlElement resourceXMLElement = xmlDoc.CreateElement("RESOURCE");
                resourceXMLElement.SetAttribute("id", r.ID.ToString().Trim());
                if (r.Name != null)
                {
                    resourceXMLElement.SetAttribute("name", r.Name.Trim());
                }
                else
                {
                    resourceXMLElement.SetAttribute("name", "");
                }

                if (r.Description != null)
                {
                    resourceXMLElement.SetAttribute("description", r.Description.Trim());
                }
                else
                {
                    resourceXMLElement.SetAttribute("description", "");
                }

                resourcesXMLElement.AppendChild(resourceXMLElement);
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds the GetRoleGroupsResult reply, listing each group's id and name inside GROUPS.
        /// </summary>
        public static string BuildGetRoleGroupsMessage(System.Collections.Generic.IList<BravaTia.Server.DAL.Domain.Group> roleGroups)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement rootXMLElement = xmlDoc.CreateElement("ULM");
            xmlDoc.AppendChild(rootXMLElement);

            // Message XML element.
            XmlElement messageXMLElement = xmlDoc.CreateElement("MESSAGE");
            messageXMLElement.SetAttribute("type", MessageTypes.GetRoleGroupsResult.ToString());
            rootXMLElement.AppendChild(messageXMLElement);

            // Groups XML Element
            XmlElement rolesXMLElement = xmlDoc.CreateElement("GROUPS");
            rootXMLElement.AppendChild(rolesXMLElement);

            // A null list and an empty list both give an empty GROUPS element.
            if (roleGroups != null && roleGroups.Count > 0)
            {
                foreach (BravaTia.Server.DAL.Domain.Group r in roleGroups)
                {
                    XmlElement roleXMLElement = xmlDoc.CreateElement("GROUP");

                    // ID is nullable. ToString on a nullable with a value gives the number's text,
                    // and the else branch writes "" for a missing ID.
                    if (r.ID.HasValue)
                    {
                        roleXMLElement.SetAttribute("id", r.ID.ToString());
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("id", "");
                    }
                    if (r.GroupName != null)
                    {
                        roleXMLElement.SetAttribute("name", r.GroupName);
                    }
                    else
                    {
                        roleXMLElement.SetAttribute("name", "");
                    }

                    rolesXMLElement.AppendChild(roleXMLElement);
                }
            }
            // Group names are written as stored, without trimming, unlike the user and resource
            // replies.
            return xmlDoc.OuterXml;
        }
    }
}
