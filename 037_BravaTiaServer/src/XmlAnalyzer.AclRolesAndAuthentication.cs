/*
 * Reads request values out of a parsed ULM XML message for role, group, resource, user,
 * authentication, session, IP and host-paging requests. The methods read the shared _xmlDoc, and
 * most of them first compare the shared _typeOfMessage with one MessageTypes value. On a mismatch
 * or a missing node they return a default: -1, an empty string, an empty list, false, null or a
 * new object with default fields. Most numbers come from ServerTools.ConvertToInt on trimmed
 * InnerXml, while a few readers use int.Parse or Enum.Parse, which throw on bad text. None of the
 * methods change the document, so they can be called in any order and as often as needed.
 */
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.ACL;
using BravaTia.Shared.Enums;
using System.Collections.Generic;
using System.Xml;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// Returns the first ROLEID of an insert-role-role message, because SelectSingleNode
        /// returns only the first match. The result is -1 when the message has another type or has
        /// no ROLEID element. The child roles of the same relation come from GetACLChildrenRolesID.
        /// </summary>
        public int GetACLRoleParent()
        {
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIInsertRoleRoleMessage)
            {
                XmlNode roleID = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleID != null)
                {
                    result = ServerTools.ConvertToInt(roleID.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the ROLES/ROLE values of the same insert-role-role message that
        /// GetACLRoleParent reads, so the two together describe one parent and its children. For
        /// any other message type the empty list is returned rather than null.
        /// </summary>
        public List<int> GetACLChildrenRolesID()
        {
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIInsertRoleRoleMessage)
            {
                XmlNodeList rolesNodeList = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");

                if (rolesNodeList != null)
                {
                    foreach (XmlNode roleNode in rolesNodeList)
                    {
                        int tempRoleID = ServerTools.ConvertToInt(roleNode.InnerXml.Trim());
                        // Entries that convert to -1 are dropped, and a repeated ID keeps only its
                        // first position. For example, entries converting to 4, 7, 4 and -1 give
                        // [4, 7].
                        if (tempRoleID != -1 && (!result.Contains(tempRoleID)))
                        {
                            result.Add(tempRoleID);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors GetACLRoleParent for the insert-role-parent message. Here ROLEID names the child
        /// and the ROLES list from GetACLParentsRoles names its parents, so the same XML paths mean
        /// opposite sides of the relation depending on the message type.
        /// </summary>
        public int GetACLChildRole()
        {
            int result = -1;
            if (_typeOfMessage == MessageTypes.UIInsertRoleParentMessage)
            {
                XmlNode roleID = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleID != null)
                {
                    result = ServerTools.ConvertToInt(roleID.InnerXml.Trim());
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the parent role IDs of UIInsertRoleParentMessage. It drops -1 and duplicates in
        /// the same way as GetACLChildrenRolesID, and returns an empty list for any other message
        /// type.
        /// </summary>
        public List<int> GetACLParentsRoles()
        {
            List<int> rolesIDList = new List<int>();

            if (_typeOfMessage == MessageTypes.UIInsertRoleParentMessage)
            {
                XmlNodeList rolesNodeList = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");

                if (rolesNodeList != null)
                {
                    foreach (XmlNode roleNode in rolesNodeList)
                    {
                        int tempRoleID = ServerTools.ConvertToInt(roleNode.InnerXml.Trim());
                        if (tempRoleID != -1 && (!rolesIDList.Contains(tempRoleID)))
                        {
                            rolesIDList.Add(tempRoleID);
                        }
                    }
                }
            }

            return rolesIDList;
        }

        public string GetUserLoginName()
        {
            // Goes through the shared helper, so the name is trimmed and still escaped. It is an
            // empty string when the message is not an authentication request or has no NAME
            // element.
            return this.GetNodeInnerTextFromUserAuthenticationMessage("NAME");
        }
        
        /// <summary>
        /// Builds the XPath by appending nodeName to /ULM/, so nodeName must be a plain child
        /// element name. NAME and AUTHENTICATIONID share this type check and its empty-string
        /// default.
        /// </summary>
        private string GetNodeInnerTextFromUserAuthenticationMessage(string nodeName)
        {
            string result = string.Empty;

            if (_typeOfMessage == MessageTypes.UIAuthenticationRequest)
            {
                XmlNode nodeValue = _xmlDoc.SelectSingleNode("/ULM/" + nodeName);
                if (nodeValue != null)
                {
                    // InnerXml keeps escaped markup, so a name containing "&" comes back as
                    // "&amp;". Callers compare against that escaped form.
                    result = nodeValue.InnerXml.Trim();
                }
            }

            return result;
        }

        public string GetAuthenticationID()
        {
            // Returns an empty string when the authentication request carries no AUTHENTICATIONID
            // element. That empty value is what GetUserAuthenticationRequest then passes on.
            return this.GetNodeInnerTextFromUserAuthenticationMessage("AUTHENTICATIONID");
        }

        public string GetUserLoginPWD()
        {
            // Reads PWD directly instead of through the helper, so it can use a different text
            // accessor. A missing PWD element gives an empty string, not null.
            string result = "";
            if (_typeOfMessage == MessageTypes.UIAuthenticationRequest)
            {
                XmlNode userPwdNode = _xmlDoc.SelectSingleNode("/ULM/PWD");
                if (userPwdNode != null)
                {
                    // The password uses InnerText while the other fields use InnerXml, so entities
                    // are decoded here. For example, "a&amp;b" reads as "a&b" here, but as
                    // "a&amp;b" through InnerXml.
                    result = userPwdNode.InnerText.Trim();
                }
            }

            return result;
        }

        public bool IsTwoPhaseAuthentication()
        {
            // The element text goes through bool.TryParse, which accepts true or false in any
            // letter case. Other text such as 1 or yes gives false, as do a missing element and a
            // different message type.
            bool result = false;

            if (_typeOfMessage == MessageTypes.UIAuthenticationRequest)
            {
                XmlNode twoPhaseAuthenticationNode = _xmlDoc.SelectSingleNode("/ULM/TwoPhaseAuthentication");
                if (twoPhaseAuthenticationNode != null)
                {
                    // The return value of TryParse is not checked because a failed parse already
                    // writes false into result.
                    bool.TryParse(twoPhaseAuthenticationNode.InnerText.Trim(), out result);
                }
            }

            return result;
        }

        private bool IsWebAuthentication()
        {
            // Starts at true, unlike the other flags, so a request with no WebAuthentication
            // element counts as web authentication. An element that is present but does not parse,
            // such as yes, turns the result false, because TryParse writes false to result when it
            // fails.
            bool result = true;

            if (_typeOfMessage == MessageTypes.UIAuthenticationRequest)
            {
                XmlNode webAuthenticationNode = _xmlDoc.SelectSingleNode("/ULM/WebAuthentication");
                if (webAuthenticationNode != null)
                {
                    bool.TryParse(webAuthenticationNode.InnerText.Trim(), out result);
                }
            }

            return result;
        }

        public bool IsTrustedAuthentication()
        {
            // Parses the TRUSTED element in the same way as IsTwoPhaseAuthentication. The result
            // is false unless the text parses as true.
            bool result = false;

            if (_typeOfMessage == MessageTypes.UIAuthenticationRequest)
            {
                XmlNode trustedNode = _xmlDoc.SelectSingleNode("/ULM/TRUSTED");
                if (trustedNode != null)
                {
                    bool.TryParse(trustedNode.InnerText.Trim(), out result);
                }
            }

            return result;
        }

        public UserAuthenticationRequest GetUserAuthenticationRequest()
        {
            // Calls each getter once, and every getter repeats the message-type check. For a
            // non-authentication message this gives empty UserName, Password and AuthenticationID,
            // false for trusted and two-phase authentication, and WebAuthentication true.
            UserAuthenticationRequest result = new UserAuthenticationRequest()
            {
                UserName = this.GetUserLoginName(),
                Password = this.GetUserLoginPWD(),
                TrustedAuthentication = this.IsTrustedAuthentication(),
                TwoPhaseAuthentication = this.IsTwoPhaseAuthentication(),
                WebAuthentication = this.IsWebAuthentication(),
                AuthenticationID = this.GetAuthenticationID(),
            };

            return result;
        }

        public int GetResourceID()
        {
            // Here RESOURCE is a single element whose text is the ID of the resource being
            // deleted. The entities attached to it come from GetEntities on the same message.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDeleteResourceMessage)
            {
                XmlNode resourceIDNode = _xmlDoc.SelectSingleNode("/ULM/RESOURCE");
                if (resourceIDNode != null)
                {
                    result = ServerTools.ConvertToInt(resourceIDNode.InnerXml.Trim());
                }
            }
            return result;
        }

        public List<EntityToResource> GetEntities()
        {
            // Each ENTITY holds its ID as text and is read by attribute position, not by name: the
            // first attribute is the type and the second the permission. For example, an ENTITY
            // with text 15 whose first attribute is 2 gives ID 15 and Type 2.
            List<EntityToResource> result = new List<EntityToResource>();

            if (_typeOfMessage == MessageTypes.UIDeleteResourceMessage)
            {
                XmlNodeList entitiesNodeList = _xmlDoc.SelectNodes("/ULM/ENTITIES/ENTITY");

                if (entitiesNodeList != null)
                {
                    foreach (XmlNode entityNode in entitiesNodeList)
                    {
                        EntityToResource tempEntity = new EntityToResource();

                        tempEntity.ID = ServerTools.ConvertToInt(entityNode.InnerXml.Trim());
                        XmlAttributeCollection entityAttributes = entityNode.Attributes;

                        // Because the attributes are read by position, swapping their order in the
                        // sending XML would put the permission text into Type and the type into
                        // IsAllowed.
                        tempEntity.Type = ServerTools.ConvertToInt(entityAttributes[0].Value.Trim());

                        ACLPermissionType isAllowed;
                        // Enum.TryParse accepts a member name, matched case-sensitively, or a
                        // numeric string. When it fails, IsAllowed keeps the default of a new
                        // EntityToResource, and the entity is still added.
                        if (System.Enum.TryParse(entityAttributes[1].Value.Trim(), out isAllowed))
                        {
                            tempEntity.IsAllowed = isAllowed;
                        }
                        result.Add(tempEntity);
                    }
                }
            }

            return result;
        }

        public Entity GetEntity()
        {
            // The ID comes from the element text and only the type from the first attribute,
            // unlike GetEntityUpdateToResource. With another message type or no ENTITY element,
            // the new Entity is returned with default fields and is never null.
            Entity result = new Entity();

            if (_typeOfMessage == MessageTypes.UIDeleteEntityMessage)
            {
                XmlNode entityNode = _xmlDoc.SelectSingleNode("/ULM/ENTITY");

                if (entityNode != null)
                {
                    result.ID = ServerTools.ConvertToInt(entityNode.InnerXml.Trim());
                }

                // The null-conditional is needed because this line runs even when ENTITY is
                // missing. In that case attributes is null and Type is left unset.
                XmlAttributeCollection attributes = entityNode?.Attributes;

                if (attributes != null && attributes.Count > 0)
                {
                    // The type is converted without Trim here, while the other attribute reads in
                    // this file trim first.
                    result.Type = ServerTools.ConvertToInt(attributes[0].Value);
                }
            }

            return result;
        }

        public List<ResourceToEntity> GetResources()
        {
            // Reads the resources attached to an entity being deleted. Each RESOURCE carries its
            // ID as text and its permission in the first attribute, with the same TryParse
            // fallback as GetEntities, and no type is read.
            List<ResourceToEntity> result = new List<ResourceToEntity>();

            if (_typeOfMessage == MessageTypes.UIDeleteEntityMessage)
            {
                XmlNodeList entitiesNodeList = _xmlDoc.SelectNodes("/ULM/RESOURCES/RESOURCE");

                if (entitiesNodeList != null)
                {
                    foreach (XmlNode entityNode in entitiesNodeList)
                    {
                        ResourceToEntity tempEntity = new ResourceToEntity();

                        tempEntity.ID = ServerTools.ConvertToInt(entityNode.InnerXml.Trim());

                        ACLPermissionType isAllowed;
                        if (System.Enum.TryParse(entityNode.Attributes[0].Value.Trim(), out isAllowed))
                        {
                            tempEntity.IsAllowed = isAllowed;
                        }
                        result.Add(tempEntity);
                    }
                }
            }

            return result;
        }

        public int GetUserRolesID()
        {
            // Several getters read the same /ULM/ID path: GetRoleID, InfoRolesWithUserID,
            // GetIDResourceWithUser and GetRoleGroupsRoleID. Only the message-type check decides
            // which of them returns a value.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIUserRolesRequest)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public int GetRoleID()
        {
            // Returns -1 unless the message is a role-permissions request with an ID element.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIGetRolePermissionsMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public Entity GetEntityUpdateToResource()
        {
            // Returns null, not an empty Entity, when the message type differs, ENTITY is missing
            // or it has fewer than two attributes, so callers must check for null. Both values
            // come from attributes by position, the first as ID and the second as type, and the
            // element text is ignored.
            Entity result = null;

            if (_typeOfMessage == MessageTypes.UIUpdateToResourceMessage)
            {
                XmlNode entityNode = _xmlDoc.SelectSingleNode("/ULM/ENTITY");

                if (entityNode != null)
                {
                    XmlAttributeCollection attributes = entityNode.Attributes;

                    if (attributes != null && attributes.Count > 1)
                    {
                        result = new Entity();

                        result.ID = ServerTools.ConvertToInt(attributes[0].Value.Trim());
                        result.Type = ServerTools.ConvertToInt(attributes[1].Value.Trim());
                    }
                }
            }

            return result;
        }

        public List<ResourceToEntity> GetResourcesIDList()
        {
            // Returns null for another message type, but an empty list when the type matches and
            // there are no RESOURCE elements. Items are read as in GetResources, with the
            // permission in the first attribute.
            List<ResourceToEntity> result = null;

            if (_typeOfMessage == MessageTypes.UIUpdateToResourceMessage)
            {
                XmlNodeList entityNodeList = _xmlDoc.SelectNodes("/ULM/RESOURCES/RESOURCE");

                if (entityNodeList != null)
                {
                    result = new List<ResourceToEntity>();

                    foreach (XmlNode entityNode in entityNodeList)
                    {
                        ResourceToEntity tempEntity = new ResourceToEntity();
                        tempEntity.ID = ServerTools.ConvertToInt(entityNode.InnerXml.Trim());

                        ACLPermissionType isAllowed;
                        if (System.Enum.TryParse(entityNode.Attributes[0].Value.Trim(), out isAllowed))
                        {
                            tempEntity.IsAllowed = isAllowed;
                        }
                        result.Add(tempEntity);
                    }
                }
            }
            return result;
        }

        public int GetUpdateRolesToRolesRoleID()
        {
            // The role ID sits in a ROLE element here, not in the ROLEID element that most role
            // messages use.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIUpdateRolesToRolesMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLE");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public List<int> GetUpdateRolesToRolesListID()
        {
            // Collects every PARENTS/ID in document order with no filtering. Duplicates are kept
            // and entries converting to -1 are added as -1, unlike GetACLChildrenRolesID.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIUpdateRolesToRolesMessage)
            {
                XmlNodeList parentsIDNodeList = _xmlDoc.SelectNodes("/ULM/PARENTS/ID");
                if (parentsIDNodeList != null)
                {
                    foreach (XmlNode parentIDNode in parentsIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(parentIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIUpdateUserToRolesMessage
        /// </summary>
        public int GetUpdateUserToRolesUserID()
        {
            // Returns -1 for another message type or a missing USER element. The roles to assign
            // come from GetUpdateUserToRolesRolesID on the same message.
            int result = -1;
            if (_typeOfMessage == MessageTypes.UIUpdateUserToRolesMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/USER");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIUpdateUserToRolesMessage
        /// </summary>
        public List<int> GetUpdateUserToRolesRolesID()
        {
            // Adds each ROLES/ROLE value as converted, in document order, keeping repeats and -1
            // entries.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIUpdateUserToRolesMessage)
            {
                XmlNodeList roleIDNodeList = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");

                if (roleIDNodeList != null)
                {
                    foreach (XmlNode roleIDNode in roleIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim()));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// from message: UIInfoRolesWithUserMessage
        /// </summary>
        public int InfoRolesWithUserID()
        {
            // Reads /ULM/ID, the same path GetUserRolesID reads, so only the message type decides
            // which getter answers.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIInfoRolesWithUserMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }


        /// <summary>
        /// from message: UIInfoUsersOfResourcesMessage
        /// </summary>
        public int GetIDResourceWithUser()
        {
            // The ID element here is returned as a resource identifier, although the path is the
            // same one the user getters read.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIInfoUsersOfResourcesMessage)
            {
                XmlNode resourceIDNode = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (resourceIDNode != null)
                {
                    result = ServerTools.ConvertToInt(resourceIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateRoleMessage
        /// </summary>
        public int GetDuplicateRoleID()
        {
            // Gives the role to copy. The new name and description come from
            // GetDuplicateRoleNewName and GetDuplicateRoleNewDescription on the same message.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDuplicateRoleMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateRoleMessage
        /// </summary>
        public string GetDuplicateRoleNewName()
        {
            string result = "";

            if (_typeOfMessage == MessageTypes.UIDuplicateRoleMessage)
            {
                XmlNode roleNewNameNode = _xmlDoc.SelectSingleNode("/ULM/NAME");
                if (roleNewNameNode != null)
                {
                    // Read through InnerXml, so special characters stay escaped: a name typed as
                    // R&D arrives as R&amp;D.
                    result = roleNewNameNode.InnerXml.Trim();
                }
            }

            return result;
        }
        
        public string GetDuplicateRoleNewDescription()
        {
            // Uses the same trimmed, still-escaped reading as the new name, and a missing
            // DESCRIPTION gives an empty string.
            string result = "";

            if (_typeOfMessage == MessageTypes.UIDuplicateRoleMessage)
            {
                XmlNode roleNewDescriptionNode = _xmlDoc.SelectSingleNode("/ULM/DESCRIPTION");
                if (roleNewDescriptionNode != null)
                {
                    result = roleNewDescriptionNode.InnerXml.Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateUserPermissionMessage
        /// </summary>
        public int GetFromUserDuplicatePermission()
        {
            // Gives the source user whose permissions are copied. GetToUserDuplicatePermission
            // reads the target from TOID on the same message.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDuplicateUserPermissionMessage)
            {
                XmlNode fromIDNode = _xmlDoc.SelectSingleNode("/ULM/FROMID");
                if (fromIDNode != null)
                {
                    result = ServerTools.ConvertToInt(fromIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateUserPermissionMessage
        /// </summary>
        public int GetToUserDuplicatePermission()
        {
            // Returns -1 unless the message is a duplicate-user-permission request with a TOID
            // element.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDuplicateUserPermissionMessage)
            {
                XmlNode toIDNode = _xmlDoc.SelectSingleNode("/ULM/TOID");
                if (toIDNode != null)
                {
                    result = ServerTools.ConvertToInt(toIDNode.InnerXml.Trim());
                }
            }

            return result;
        }


        //--------------------------------------groups---------------------------------

        /// <summary>
        /// from message: UIAddRolesToGroupMessage
        /// </summary>
        public int GetGroupIDAddRolesToGroup()
        {
            // Gives the group that receives the roles listed by GetRolesIDAddRolesToGroup.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIAddRolesToGroupMessage)
            {
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDNode != null)
                {
                    result = ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIAddRolesToGroupMessage
        /// </summary>
        public List<int> GetRolesIDAddRolesToGroup()
        {
            // ROLE entries are added with no deduplication or -1 filtering, so the caller gets
            // them exactly as sent.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIAddRolesToGroupMessage)
            {
                XmlNodeList roleIDNodeList = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");

                if (roleIDNodeList != null)
                {
                    foreach (XmlNode roleIDNode in roleIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt((roleIDNode.InnerXml.Trim())));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// from message: UIAddRoleToGroupsMessage
        /// </summary>
        public int GetRoleIDAddRoleToGroups()
        {
            // Forms the reverse pair of the add-roles-to-group getters: one role here, and many
            // groups from GetGroupsIDAddRoleToGroups.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIAddRoleToGroupsMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIAddRoleToGroupsMessage
        /// </summary>
        public List<int> GetGroupsIDAddRoleToGroups()
        {
            // Collects GROUPS/GROUP values in document order, keeping duplicates.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIAddRoleToGroupsMessage)
            {
                XmlNodeList groupIDNodeList = _xmlDoc.SelectNodes("/ULM/GROUPS/GROUP");

                if (groupIDNodeList != null)
                {
                    foreach (XmlNode groupIDNode in groupIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt((groupIDNode.InnerXml.Trim())));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// from message: UIGroupRolesMessage
        /// </summary>
        public int GetGroupRolesID()
        {
            // Returns -1 unless the message is a group-roles request with a GROUPID element.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIGroupRolesMessage)
            {
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDNode != null)
                {
                    result = ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIUpdateGroupToRolesMessage
        /// </summary>
        public int GetUpdateGroupToRolesGroupID()
        {
            // Gives the group whose roles are replaced by the list from
            // GetUpdateGroupToRolesRolesID.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIUpdateGroupToRolesMessage)
            {
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDNode != null)
                {
                    result = ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIUpdateGroupToRolesMessage
        /// </summary>
        public List<int> GetUpdateGroupToRolesRolesID()
        {
            // Each ROLE is converted and added as it is, with no filtering.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIUpdateGroupToRolesMessage)
            {
                XmlNodeList roleIDNodeList = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");

                if (roleIDNodeList != null)
                {
                    foreach (XmlNode roleIDNode in roleIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim()));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// from message: UIInfoRolesWithGroupMessage
        /// </summary>
        public int InfoRolesWithGroupID()
        {
            // Reads GROUPID, not ID, unlike InfoRolesWithUserID.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIInfoRolesWithGroupMessage)
            {
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDNode != null)
                {
                    result = ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIInfoGroupsOfResourcesMessage
        /// </summary>
        public int GetIDResourceWithGroup()
        {
            // Reads the GROUPID element and returns -1 when the message type differs or the
            // element is absent.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIInfoGroupsOfResourcesMessage)
            {
                XmlNode groupIDNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDNode != null)
                {
                    result = ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateGroupPermissionMessage
        /// </summary>
        public int GetFromGroupDuplicatePermission()
        {
            // Gives the source group. The target comes from TOID through
            // GetToGroupDuplicatePermission.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDuplicateGroupPermissionMessage)
            {
                XmlNode fromIDNode = _xmlDoc.SelectSingleNode("/ULM/FROMID");
                if (fromIDNode != null)
                {
                    result = ServerTools.ConvertToInt(fromIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDuplicateGroupPermissionMessage
        /// </summary>
        public int GetToGroupDuplicatePermission()
        {
            // Reads the same TOID path as GetToUserDuplicatePermission, and only the message type
            // tells them apart.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDuplicateGroupPermissionMessage)
            {
                XmlNode toIDNode = _xmlDoc.SelectSingleNode("/ULM/TOID");
                if (toIDNode != null)
                {
                    result = ServerTools.ConvertToInt(toIDNode.InnerXml.Trim());
                }
            }

            return result;
        }
        
        public int GetDeleteUsersFromRoleID()
        {
            // Gives the role that the users from GetDeleteUsersFromRoleUsersIDs are removed from.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDeleteUsersFromRoleMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public List<int> GetDeleteUsersFromRoleUsersIDs()
        {
            // The list sits under USERS/USERID, so its element names differ from the ROLES/ROLE
            // lists above. Entries are kept as converted.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIDeleteUsersFromRoleMessage)
            {
                XmlNodeList userIDNodeList = _xmlDoc.SelectNodes("/ULM/USERS/USERID");

                if (userIDNodeList != null)
                {
                    foreach (XmlNode userIDNode in userIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(userIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIRoleResourcesMessage
        /// </summary>
        public int GetRoleResourcesRoleID()
        {
            // Reads ROLEID for a role-resources request, and returns -1 otherwise.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIRoleResourcesMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIRoleDetailsMessage
        /// </summary>
        public int GetRoleDetailsRoleID()
        {
            // Reads ROLEID for a role-details request, and returns -1 otherwise.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIRoleDetailsMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIDeleteRoleMessage
        /// </summary>
        public int GetDeleteRoleID()
        {
            // Reads ROLEID for a delete-role request, and returns -1 otherwise.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDeleteRoleMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// from message: UIGetResourcesForPageInformationMessage
        /// </summary>
        public ResourcesForPage GetResourceForPage()
        {
            // Always returns a new ResourcesForPage, filling only the fields whose PAGING
            // attribute is present and non-blank. For another message type, or when PAGING is
            // missing, every field keeps its default.
            ResourcesForPage resourcesForPage = new ResourcesForPage();

            if (_typeOfMessage == MessageTypes.UIGetResourcesForPageInformationMessage)
            {
                XmlNode pagingNode = _xmlDoc.SelectSingleNode("/ULM/PAGING");
                if (pagingNode != null)
                {
                    XmlAttributeCollection pagingAttributesList = pagingNode.Attributes;

                    // Attributes are matched by name, so their order does not matter and unknown
                    // names are ignored. If a name appears twice the later value wins, because
                    // each pass overwrites the field.
                    foreach (XmlAttribute attribute in pagingAttributesList)
                    {
                        switch (attribute.Name)
                        {
                            case "start_record":
                                if (attribute.Value.Trim() != "")
                                {
                                    // int.Parse throws FormatException or OverflowException on
                                    // non-numeric or out-of-range text. A bad start_record
                                    // therefore ends the whole read instead of falling back to a
                                    // default.
                                    resourcesForPage.StartRecord = int.Parse(attribute.Value.Trim());
                                }
                                break;
                            case "end_record":
                                if (attribute.Value.Trim() != "")
                                {
                                    // end_record is stored into NumberOfRecord exactly as given,
                                    // not as a difference from start_record. For example,
                                    // start_record 20 and end_record 40 store 20 and 40.
                                    resourcesForPage.NumberOfRecord = int.Parse(attribute.Value.Trim());
                                }
                                break;
                            case "dir":
                                if (attribute.Value.Trim() != "")
                                {
                                    resourcesForPage.Direction = attribute.Value.Trim();
                                }
                                break;
                            case "sort":
                                if (attribute.Value.Trim() != "")
                                {
                                    resourcesForPage.Sort = this.GetSortListResources(attribute.Value.Trim());
                                }
                                break;
                            case "search":
                                // The search fields skip the blank check, so an empty search
                                // attribute sets SearchName to an empty string.
                                resourcesForPage.SearchName = attribute.Value.Trim();
                                break;
                            case "search_desc":
                                resourcesForPage.SearchDescription = attribute.Value.Trim();
                                break;
                        }
                    }
                }
            }

            return resourcesForPage;
        }
        
        /// <summary>
        /// Splits a pipe-separated sort spec and trims each piece, so name | desc gives [name,
        /// desc]. Empty pieces are kept, so a||b gives [a, empty, b].
        /// </summary>
        private List<string> GetSortListResources(string sortList)
        {
            List<string> result = new List<string>();

            string[] sortSplit = sortList.Split('|');

                for (int i = 0; i < sortSplit.Length; i++)
                {
                    result.Add(sortSplit[i].Trim());
                }

            return result;
        }

        /// <summary>
        /// from message: UIDeleteRoleParentsMessage
        /// </summary>
        public int GetDeleteRoleParentsRoleID()
        {
            // Gives the role whose parent links listed by GetDeleteRoleParentsIDs are removed.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDeleteRoleParentsMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }
        /// <summary>
        /// from message: UIDeleteRoleParentsMessage
        /// </summary>
        public List<int> GetDeleteRoleParentsIDs()
        {
            // Collects PARENTS/ID values in document order, with duplicates and -1 entries kept.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIDeleteRoleParentsMessage)
            {
                XmlNodeList parentIDNodeList = _xmlDoc.SelectNodes("/ULM/PARENTS/ID");

                if (parentIDNodeList != null)
                {
                    foreach (XmlNode parentIDNode in parentIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(parentIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// UINewUpdateRoleResourcesMessage
        /// </summary>
        public int GetUpdateRoleResourcesRoleID()
        {
            // Gives the role that the DELETE, UPDATE and NEW sections of the same message apply
            // to.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UINewUpdateRoleResourcesMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");

                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// UINewUpdateRoleResourcesMessage
        /// </summary>
        public List<int> GetUpdateRoleResourcesDeleteList()
        {
            // Lists the resource IDs to remove from the role, taken from DELETE/ID in document
            // order.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UINewUpdateRoleResourcesMessage)
            {
                XmlNodeList resourceIDNodeList = _xmlDoc.SelectNodes("/ULM/DELETE/ID");

                if (resourceIDNodeList != null)
                {
                    foreach (XmlNode resourceIDNode in resourceIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(resourceIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// UINewUpdateRoleResourcesMessage
        /// </summary>
        public List<ResourceForUpdate> GetUpdateRoleResourcesUpdateOrNewList(string updateType)
        {
            // updateType chooses the section. Exactly update after trimming, compared
            // case-sensitively, reads UPDATE/RESOURCE, and any other value, including new or
            // Update, reads NEW/RESOURCE.
            List<ResourceForUpdate> result = new List<ResourceForUpdate>();

            if (_typeOfMessage == MessageTypes.UINewUpdateRoleResourcesMessage)
            {
                XmlNodeList resourceNodeList = null;

                if (updateType.Trim() == "update")
                {
                    resourceNodeList = _xmlDoc.SelectNodes("/ULM/UPDATE/RESOURCE");
                }
                else
                {
                    resourceNodeList = _xmlDoc.SelectNodes("/ULM/NEW/RESOURCE");
                }

                if (resourceNodeList != null)
                {
                    foreach (XmlNode resourceNode in resourceNodeList)
                    {
                        ResourceForUpdate tempResource = new ResourceForUpdate();
                        XmlAttributeCollection attributes = resourceNode.Attributes;

                        // The first attribute is the resource ID and the second the permission,
                        // both by position; the element text is not used.
                        tempResource.ResourceID = ServerTools.ConvertToInt(attributes[0].Value.Trim());
                        // Enum.Parse throws ArgumentException when the text is neither a member
                        // name nor a number. Unlike the TryParse readers, one bad permission
                        // therefore stops the whole list.
                        ACLPermissionType permissionType = (ACLPermissionType)System.Enum.Parse(typeof(ACLPermissionType), attributes[1].Value.Trim());
                        tempResource.PermissionType = permissionType;

                        result.Add(tempResource);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// from message: UIRoleGroupsMessage
        /// </summary>
        public int GetRoleGroupsRoleID()
        {
            // Reads /ULM/ID for a role-groups request, and returns -1 for any other message.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIRoleGroupsMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public int DeleteGroupsFromRoleID()
        {
            // Gives the role that the groups from DeleteGroupsFromRoleGroupsIDs are removed from.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIDeleteGroupsFromRoleMessage)
            {
                XmlNode roleIDNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDNode != null)
                {
                    result = ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public List<int> DeleteGroupsFromRoleGroupsIDs()
        {
            // Collects GROUPS/GROUP values as converted, keeping repeats.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIDeleteGroupsFromRoleMessage)
            {
                XmlNodeList groupIDNodeList = _xmlDoc.SelectNodes("/ULM/GROUPS/GROUP");

                if (groupIDNodeList != null)
                {
                    foreach (XmlNode groupIDNode in groupIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(groupIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        public int GetUpdateUserRolesUserID()
        {
            // Reads USERID for the user-roles update. The roles to drop and to add come from the
            // DELETE and ADD lists of the same message.
            int result = -1;

            if (_typeOfMessage == MessageTypes.UIUpdateUserRolesMessage)
            {
                XmlNode userIDNode = _xmlDoc.SelectSingleNode("/ULM/USERID");
                if (userIDNode != null)
                {
                    result = ServerTools.ConvertToInt(userIDNode.InnerXml.Trim());
                }
            }

            return result;
        }

        public List<int> GetUpdateUserRolesDeletedRolesIDs()
        {
            // Collects DELETE/ID role IDs to remove from the user, in document order.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIUpdateUserRolesMessage)
            {
                XmlNodeList roleIDNodeList = _xmlDoc.SelectNodes("/ULM/DELETE/ID");

                if (roleIDNodeList != null)
                {
                    foreach (XmlNode roleIDNode in roleIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        public List<int> GetUpdateUserRolesNewRolesIDsToAdd()
        {
            // Collects ADD/ID role IDs to give the user. An ID may appear in both lists, since
            // neither is checked against the other.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIUpdateUserRolesMessage)
            {
                XmlNodeList roleIDNodeList = _xmlDoc.SelectNodes("/ULM/ADD/ID");

                if (roleIDNodeList != null)
                {
                    foreach (XmlNode roleIDNode in roleIDNodeList)
                    {
                        result.Add(ServerTools.ConvertToInt(roleIDNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        public SessionRefresh GetSession(log4net.ILog logger)
        {
            // Runs for any message type and reads SESSION whenever it is present. Attributes are
            // looked up by name, and a missing attribute leaves its field at the default of a new
            // SessionRefresh.
            SessionRefresh sessionRefresh = new SessionRefresh();

            XmlNode sessionElement = _xmlDoc.SelectSingleNode("/ULM/SESSION");
            if (sessionElement != null)
            {
                if (sessionElement.Attributes["sessionId"] != null)
                {
                    sessionRefresh.SessionID = sessionElement.Attributes["sessionId"].Value.Trim();
                }

                if (sessionElement.Attributes["refresh"] != null)
                {
                    // Lowercasing makes TRUE and True count as true, but the value is not trimmed,
                    // so a value with spaces around true gives false.
                    sessionRefresh.Refresh = (sessionElement.Attributes["refresh"].Value.ToLower() == "true");
                }
            }

            // Only whether a session ID exists is logged, not the ID itself.
            logger.Debug("Session id present: " + !string.IsNullOrEmpty(sessionRefresh.SessionID));

            return sessionRefresh;
        }

        public string GetAddIpString()
        {
            // Returns the trimmed IP text of an add-IP message, or an empty string otherwise.
            string result = "";

            if (_typeOfMessage == MessageTypes.UIAddIpMessage)
            {
                XmlNode ipNode = _xmlDoc.SelectSingleNode("/ULM/IP");
                if (ipNode != null)
                {
                    result = ipNode.InnerXml.Trim();
                }
            }
            return result;
        }

        public List<int> DeleteIPsGetID()
        {
            // Selects every top-level ID element. int.Parse throws on non-numeric or blank text
            // instead of producing -1.
            List<int> result = new List<int>();

            if (_typeOfMessage == MessageTypes.UIDeleteIpMessage)
            {
                XmlNodeList idNodeList = _xmlDoc.SelectNodes("/ULM/ID");
                if (idNodeList != null)
                {
                    foreach (XmlNode idNode in idNodeList)
                    {
                        result.Add(int.Parse(idNode.InnerXml.Trim()));
                    }
                }
            }

            return result;
        }

        public HostsPerPageRequest GetHostsPerPageRequest()
        {
            // Returns null for another message type. Otherwise the request is built from _message,
            // and HostGroupID is set only when HOST_GROUP_ID has non-blank text, where int.Parse
            // throws on non-numeric input.
            HostsPerPageRequest result = null;

            if (_typeOfMessage == MessageTypes.UIHostsPerPageRequest)
            {
                result = new HostsPerPageRequest(_message);

                XmlNode hostGroupIDNode = _xmlDoc.SelectSingleNode("/ULM/HOST_GROUP_ID");
                if (hostGroupIDNode != null && hostGroupIDNode.InnerXml.Trim() != "")
                {
                    result.HostGroupID = int.Parse(hostGroupIDNode.InnerXml.Trim());
                }
            }

            return result;
        }
    }
}
