/*
 * Decides whether a user is allowed, denied or disabled for a named resource by walking the ACL
 * tables. The public ResourcePermitted first checks a static per-user cache, then the user's own
 * rule, then the user's roles and their parent roles, and then the user's groups and their parent
 * groups. At each level one rule row is read with a raw SQL query, and when there is none the
 * lookup moves on to that entity's parents. A result that is still NONE at the end becomes Deny
 * before it is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using ISession = NHibernate.ISession;

namespace BravaTia.Server.DAL.ACL.Domain
{
    class ResourceManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ResourceManager));
        /// <summary>
        /// Static cache keyed by user ID and resource name; the public ResourcePermitted reads it
        /// before any database work and writes each resolved result into it.
        /// </summary>
        public static UserPermissionCache _userPermissionCache = new UserPermissionCache();

        /// <summary>
        /// Null means the list has not been loaded yet.
        /// </summary>
        private static IList<Resource> _defaultResourcePermissions = null;

        public static IList<Resource> DefaultResourcePermissions
        {
            get
            {
                // The first read loads every resource, and later reads return that same list; an
                // empty list is kept too, because only null triggers a load.
                if (_defaultResourcePermissions == null)
                {
                    ResourceRepository resourceRep = new ResourceRepository("none");
                    _defaultResourcePermissions = resourceRep.GetAll();
                }
                return _defaultResourcePermissions;
            }
        }

        #region protected methods

        /// <summary>
        /// Reads the stored rule for one entity on one named resource. Because the WHERE clause
        /// filters on ENTITY_ID and ENTITY_TYPE, a resource with no rule for this entity returns no
        /// row, so the result is null. UniqueResult throws if more than one row matches, and the
        /// public caller turns any such exception into Deny.
        /// </summary>
        private static PermissionEntity GetPermissionEntity(string sResourceName, int iEntityID, ACLEntityType enEntityType, ISession session)
        {
            // Values are bound as named parameters; only table names are concatenated into the
            // text.
            string cmd = "SELECT NAME as ResourceName, RESOURCE_ID as ResourceID, ENTITY_ID as EntityID, ENTITY_TYPE as EntityType, IS_ALLOWED as IsAllowed" + "\r\n" +
                    "FROM " + Tables.ACL_RESOURCES + " a" + "\r\n" +
                    "LEFT OUTER JOIN " + Tables.ACL_ENTITIES_TO_RESOURCES + " b ON" + "\r\n" +
                    "a.ID = b.RESOURCE_ID " + "\r\n" +
                    "WHERE NAME = :resourceName AND ENTITY_ID = :entityid AND ENTITY_TYPE = :entitytype";

            var shQuery = session.CreateSQLQuery(cmd);
            shQuery.SetString("resourceName", sResourceName);
            shQuery.SetInt32("entityid", iEntityID);
            shQuery.SetInt32("entitytype", (int)enEntityType);

            // Only the registered scalars are returned, so the selected ResourceName column is
            // dropped and the transformer fills just the four PermissionEntity properties.
            shQuery.AddScalar("ResourceID", NHibernateUtil.Int32);
            shQuery.AddScalar("EntityID", NHibernateUtil.Int32);
            shQuery.AddScalar("EntityType", NHibernateUtil.Int32);
            // IsAllowed is read as ACLPermissionType, so stored 0, 1 and 2 become Deny, Allow and
            // Disable.
            shQuery.AddScalar("IsAllowed", NHibernateUtil.Enum(typeof(ACLPermissionType)));
            shQuery.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(PermissionEntity)));

            return shQuery.UniqueResult<PermissionEntity>();
        }

        /// <summary>
        /// Returns the entities one level up whose rules apply when this entity has none of its
        /// own. For a user these are its roles, for a group its roles, and for a role its parent
        /// roles. Any other entity type gives an empty list.
        /// </summary>
        private static IList<int> GetParents(int iEntityID, ACLEntityType enEntityType, ISession session)
        {
            IList<int> lstParents = new List<int>();
            if (enEntityType == ACLEntityType.USER)
            {
                UserRepository userRep = new UserRepository("none");
                var user = userRep.GetById(iEntityID, false, session);

                if (user.Roles != null)
                {
                    // Roles whose Enabled flag is the character '2' are left out, and roles with
                    // any other flag are kept.
                    lstParents = user.Roles.Where(r => r.Enabled != ('2')).Select(r => r.ID).ToList();
                }
                else
                {
                    // With no roles the list stays empty, so the user inherits nothing from roles.
                    _logger.Error("ROLES ARE NULL");
                }
            }
            else if (enEntityType == ACLEntityType.GROUP)
            {
                GroupRepository groupRep = new GroupRepository("none");
                lstParents = groupRep.GetRoles(iEntityID, session);
            }
            else if (enEntityType == ACLEntityType.ROLE)
            {
                RoleRepository roleRep = new RoleRepository("none");
                lstParents = roleRep.GetParents(iEntityID, session);
            }
            return lstParents;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Resolves a user's permission: first the user's own rule or roles, then the user's
        /// groups. No result becomes Deny, and the result is cached. If an exception occurs, Deny
        /// is returned and nothing is cached.
        /// </summary>
        public static ACLPermissionType ResourcePermitted(string sResourceName, int userID, ISession session)
        {
            ACLPermissionType permission = ACLPermissionType.NONE;
            // A cached entry, including a cached Deny, is returned at once with no database
            // access.
            if (_userPermissionCache.Contains(userID, sResourceName))
                permission = _userPermissionCache.Get(userID, sResourceName).PermissionType;
            else
            {
                try
                {
                    // Checks the user's own rule first; if there is none, the user's roles are
                    // searched in order.
                    permission = ResourcePermitted(sResourceName, userID, ACLEntityType.USER, null, session);

                    // Groups are consulted only when neither the user nor any of the user's roles
                    // gave a rule.
                    if (permission == ACLPermissionType.NONE)
                    {
                        UserRepository userRep = new UserRepository("none");
                        var user = userRep.GetById(userID, false, session);
                        if (user.Groups != null)
                        {
                            foreach (Group group in user.Groups)
                            {
                                ACLPermissionType currPermission = ResourcePermitted(sResourceName, group, session);

                                // A Deny from any group wins at once and ends the loop.
                                if (currPermission == ACLPermissionType.Deny)
                                {
                                    permission = currPermission;
                                    break;
                                }

                                // Disable overrides an earlier Allow, and Allow only fills an
                                // empty result. Groups giving Allow and then Disable end as
                                // Disable; Disable and then Allow also stays Disable.
                                if (currPermission == ACLPermissionType.Disable || (currPermission == ACLPermissionType.Allow && permission == ACLPermissionType.NONE))
                                {
                                    permission = currPermission;
                                }
                            }
                        }
                    }

                    // When no level has any rule, the result defaults to Deny, and that Deny is
                    // cached like any other result.
                    if (permission == ACLPermissionType.NONE)
                    {
                        permission = ACLPermissionType.Deny;
                    }

                    // update the cache
                    _userPermissionCache.Add(userID, sResourceName, permission);
                }

                catch (Exception ex)
                {
                    // Because this path skips the cache, the next call repeats the full lookup.
                    _logger.Error($"Error checking permissions for resource name: {sResourceName}, user id: {userID}", ex);
                    permission = ACLPermissionType.Deny;
                }

            }
            return permission;
        }

        /// <summary>
        /// Resolves a group: its own rule first, then, through the entity overload, its roles. If
        /// the result is still NONE, every parent group except the all-groups group is resolved
        /// recursively. Among parent results Deny beats Disable, which beats Allow. A null group
        /// gives NONE.
        /// </summary>
        private static ACLPermissionType ResourcePermitted(string sResourceName, Group group, ISession session)
        {
            ACLPermissionType permission = ACLPermissionType.NONE;
            if (group != null)
            {
                // check if exist permissions on that group
                permission = ResourcePermitted(sResourceName, Convert.ToInt32(group.ID), ACLEntityType.GROUP, null, session);
                // If the parent-group collection is an uninitialized proxy, the group is reloaded
                // through the repository with this session before the collection is read.
                if (!NHibernateUtil.IsInitialized(group.ParentGroups))
                {
                    GroupRepository groupRep = new GroupRepository("none");
                    group = groupRep.GetById(Convert.ToInt32(group.ID), session);
                }
                if (permission == ACLPermissionType.NONE && group.ParentGroups != null)
                {
                    //if there is no rules on user attached to that group, check all parent groups
                    var lst = new List<ACLPermissionType>();
                    foreach (Group g in group.ParentGroups)
                    {
                        int? id = g.ID;
                        // The all-groups group is skipped, so membership in it adds no parent
                        // result.
                        int? allGroupsId = GroupRepository.BravaTiaAllGroupsGroup.ID;

                        if (id != allGroupsId)
                        {
                            ACLPermissionType currPermission = ResourcePermitted(sResourceName, g, session);
                            lst.Add(currPermission);
                        }
                    }

                    // Example: parent results Allow, NONE and Disable give Disable, any Deny gives
                    // Deny, and all NONE stays NONE.
                    if (lst.Contains(ACLPermissionType.Deny))
                        permission = ACLPermissionType.Deny;
                    else if (lst.Contains(ACLPermissionType.Disable))
                        permission = ACLPermissionType.Disable;
                    else if (lst.Contains(ACLPermissionType.Allow))
                        permission = ACLPermissionType.Allow;
                    else
                        permission = ACLPermissionType.NONE;
                }
            }

            return permission;
        }

        /// <summary>
        /// Resolves one entity: its stored rule if there is one, otherwise the first non-NONE
        /// result among its parents. For roles, a stack of role IDs on the current path stops
        /// cycles, and a role already on the stack returns NONE.
        /// </summary>
        private static ACLPermissionType ResourcePermitted(string sResourceName, int iEntityID, ACLEntityType enEntityType, Stack<int> stckCheckedRoles, ISession session)
        {
            ACLPermissionType permission = ACLPermissionType.NONE;

            if (enEntityType == ACLEntityType.ROLE)
            {
                //two roles can be nested in each-other - this can cause a recursion. We keep a stack filled with IDs of already checked groups.
                if (stckCheckedRoles == null)
                    stckCheckedRoles = new Stack<int>();

                // Example: role 5 has parent 7, and 7 has parent 5. Checking 5 pushes 5, checking
                // 7 pushes 7, and reaching 5 again returns NONE instead of recursing forever.
                if (stckCheckedRoles.Contains(iEntityID))
                    return permission;

                stckCheckedRoles.Push(iEntityID);
            }

            // A stored rule ends the walk here, even when a parent holds a different rule.
            PermissionEntity iIsAllowed = GetPermissionEntity(sResourceName, iEntityID, enEntityType, session);
            if (iIsAllowed != null)
                permission = iIsAllowed.IsAllowed;
            else
            {
                IList<int> parentIDs = GetParents(iEntityID, enEntityType, session);
                permission = ResourcePermitted(sResourceName, parentIDs, stckCheckedRoles, session);
            }

            // Popping on the way out keeps only the current path on the stack, so a role reached
            // through two separate branches is checked on each branch.
            if (enEntityType == ACLEntityType.ROLE)
                stckCheckedRoles.Pop();

            return permission;
        }

        /// <summary>
        /// Checks roles in list order and returns the first non-NONE result. An earlier role's
        /// Allow therefore wins over a later role's Deny, and an empty list gives NONE.
        /// </summary>
        private static ACLPermissionType ResourcePermitted(string sResourceName, IList<int> lstRoles, Stack<int> stckChecked, ISession session)
        {
            foreach (var iCurrentRole in lstRoles)
            {
                var iIsAllowed = ResourcePermitted(sResourceName, iCurrentRole, ACLEntityType.ROLE, stckChecked, session);
                if (iIsAllowed != ACLPermissionType.NONE)
                    return iIsAllowed;
            }

            return ACLPermissionType.NONE;
        }
        #endregion
    }
}
