/*
 * Reads and writes roles for an access-control store through NHibernate, along with their links:
 * user-to-role, group-to-role and role-to-role (child to parent) link tables, and per-role
 * resource permission rows. Public methods without a session parameter open their own session from
 * SessionProducer keyed by CustomerName. Methods that write wrap their statements in one
 * transaction, so a batch either commits whole or is dropped when an exception leaves the using
 * block before Commit. The overloads that take a session, and all private helpers, work inside the
 * caller's session and never commit. DuplicateRole chains the helpers: it reads the source role's
 * parents and children, links the copy to both through RolesToRoles, then copies permission rows
 * with AddRoleToResources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Shared;
using BravaTia.Server.Enums;
using log4net;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using BravaTia.Server.VO.ACL;
using BravaTia.Server.DAL.Repositories;
using System.Linq;

namespace BravaTia.Server.DAL.ACL.Repositories
{
    /// <summary>
    /// Holds no state beyond CustomerName, so one instance can serve many calls; each call's
    /// session is opened and disposed inside that call, and entities it returns are no longer
    /// attached to any open session.
    /// </summary>
    public class RoleRepository
    {
        #region Constructors

        /// <summary>
        /// custName is stored unchanged and used as the key for every OpenSession call; it is not
        /// checked for null or empty here.
        /// </summary>
        public RoleRepository(string custName)
        {
            this.CustomerName = custName;
        }

        #endregion

        #region Public Methods

        #region Add

        /// <summary>
        /// Add role
        /// </summary>
        /// <param name="role"></param>
        public void Add(Role role)
        {
            // The try covers the whole unit, including opening the session, so a failure in the
            // save, the logout lookup or the commit is logged at the catch and Add still returns
            // normally; callers see the failure only in the log.
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // The save and the logout permission insert share one transaction, so the
                        // role and its logout row are committed together or not at all.
                        session.Save(role);
                        // Flush sends the pending INSERT for the role to the database before the
                        // raw SQL insert below, which runs outside NHibernate's change tracking
                        // and references role.ID.
                        session.Flush();

                        //Allow this new role to read the logout resource, otherwise the user cannot logout
                        AddNewRoleToLogoutResource(Convert.ToInt32(role.ID), session);
                        trans.Commit();
                        // If Commit returns without having committed, the transaction is rolled
                        // back explicitly; a Commit that throws skips this check and goes straight
                        // to the catch.
                        if (!trans.WasCommitted)
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; an uncommitted transaction has already been
                // rolled back by its disposal in the using block before control reaches here.
                _logger.Error("Failed to add role", ex);
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Update a role
        /// </summary>
        /// <param name="role"></param>
        public void Update(Role role)
        {
            // Update and Remove have no try block, so unlike Add any exception from opening the
            // session, the update or the commit reaches the caller.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction trans = session.BeginTransaction())
                {
                    // Update attaches the given role, which may have been loaded by another,
                    // already closed session, and schedules an UPDATE that Commit flushes.
                    session.Update(role);
                    trans.Commit();
                }
            }
        }

        #endregion

        #region Remove

        /// <summary>
        /// Reomve a role
        /// </summary>
        /// <param name="role"></param>
        public void Remove(Role role)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction trans = session.BeginTransaction())
                {
                    // Only session.Delete runs here; DeleteRole is the method that clears the
                    // user, group, role-to-role and resource link rows with explicit statements.
                    session.Delete(role);
                    trans.Commit();
                }
            }
        }

        #endregion

        #region GetById

        /// <summary>
        /// Get role by id
        /// </summary>
        /// <param name="roleID"></param>
        /// <returns></returns>
        public Role GetById(int roleID)
        {
            Role role = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Get returns null when no Role has that ID, so an unknown ID gives null rather
                // than an exception.
                role = session.Get<Role>(roleID);
            }

            return role;
        }

        #endregion

        #region GetByName

        /// <summary>
        /// Get a role by it's name
        /// </summary>
        /// <param name="roleName"></param>
        /// <returns></returns>
        public Role GetByName(string roleName)
        {
            Role role = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Delegates to the session overload, which also lets the same lookup run inside a
                // caller's open session and transaction.
                role = GetByName(session, roleName);
            }
            return role;
        }
        /// <summary>
        /// Get a role by it's name
        /// </summary>
        /// <param name="roleName"></param>
        /// <returns></returns>
        public Role GetByName(ISession session, string roleName)
        {
            // The name is compared as passed, without trimming; no match yields null, and more
            // than one matching role makes SingleOrDefault throw instead of picking one.
            return session.QueryOver<Role>().Where(r => r.Name == roleName).SingleOrDefault();
        }
        #endregion

        #region GetAll

        /// <summary>
        /// Return all roles
        /// </summary>
        /// <returns></returns>
        public IList<Role> GetAll()
        {
            IList<Role> roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // HQL sorted by Name; an empty table gives an empty list, not null, unlike
                // GetUserRoles and GetGroupRoles.
                roles = session.CreateQuery("from Role r order by r.Name").List<Role>();
            }

            return roles;
        }

        #endregion
            
        #region GetParents

        /// <summary>
        /// Returns the IDs of the direct parents of iRoleID in the caller's session; the inner join
        /// to the roles table returns only links whose ROLE_ID matches an existing role row, in no
        /// set order.
        /// </summary>
        public IList<int> GetParents(int iRoleID, ISession session)
        {
            string sqlquery = @"SELECT PARENT_ROLE_ID
                    FROM " + Tables.ACL_ROLES + @" a
                    INNER JOIN "+Tables.ACL_ROLES_TO_ROLES+ @" b ON
                    a.ID = b.ROLE_ID
                    WHERE a.ID = :roleid";
            ISQLQuery qu = session.CreateSQLQuery(sqlquery);

            // AddScalar fixes the column type to Int32, so List<int> receives ints whatever
            // numeric type the driver returns.
            qu.AddScalar("PARENT_ROLE_ID", NHibernate.NHibernateUtil.Int32);

            qu.SetInt32("roleid", iRoleID);

            return qu.List<int>();
        }
        #endregion
            
        #region AddRolesAndUsers

        /// <summary>
        /// Link roles to users
        /// </summary>
        /// <param name="users">users to link</param>
        /// <param name="roles">roles to link</param>
        /// <returns></returns>
        public bool AddRolesAndUsers(List<int> users, List<int> roles)
        {
            // bResult starts false and becomes true only after Commit returns; any exception sends
            // it back to false in the catch.
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // Every user is paired with every role: users [5, 6] and roles [1, 2] give
                        // four pairs, each costing a count query plus an insert when the pair is
                        // missing.
                        foreach (int userID in users)
                        {
                            foreach (int roleID in roles)
                            {
                                // Checking first means a repeated call adds no duplicate rows;
                                // each insert executes at once in this transaction, so a user ID
                                // listed twice is also inserted only once.
                                ISQLQuery query = session.CreateSQLQuery("select count(*) from " + Tables.ACL_USERS_TO_ROLES + " where USER_ID = :userid and ROLE_ID = :roleid");
                                query.SetInt32("userid", userID);
                                query.SetInt32("roleid", roleID);
                                object obj = query.UniqueResult();

                                int iCount = 0;
                                // A null scalar is treated as a count of zero.
                                if (obj == null)
                                {
                                    iCount = 0;
                                }
                                else
                                {
                                    iCount = Convert.ToInt32(obj);
                                }
                                if (iCount == 0)
                                {
                                    ISQLQuery insertquery = session.CreateSQLQuery("insert into " + Tables.ACL_USERS_TO_ROLES + "(USER_ID, ROLE_ID) VALUES( :userid , :roleid )");
                                    insertquery.SetInt32("userid", userID);
                                    insertquery.SetInt32("roleid", roleID);
                                    insertquery.ExecuteUpdate();
                                }
                            }
                        }
                        // Commit runs only after the whole grid is processed; an exception
                        // anywhere, including a null list, leaves the transaction uncommitted and
                        // the method returns false.
                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                _logger.Error("Failed to commit transaction in AddRolesAndUsers function", ex);
            }

            return bResult;
        }

        #endregion

        #region AddRolesToRoles

        /// <summary>
        /// Link roles to roles
        /// </summary>
        /// <param name="children">list of children</param>
        /// <param name="parents">list of parents</param>
        /// <returns></returns>
        public bool AddRolesToRoles(List<int> parents , List<int> children)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // The private helper does the linking inside this transaction and skips
                        // pairs that are already linked; parents come first in the argument order,
                        // children second.
                        RolesToRoles(parents, children, session);
                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                _logger.Error("Failed to commit transaction in AddRolesToRoles function", ex);
            }

            return bResult;
        }

        #endregion

        #region GetUserRoles

        /// <summary>
        /// Get a user roles
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IList<Role> GetUserRoles(int userID)
        {
            // roles stays null when the user has no role links, so callers get null rather than an
            // empty list.
            IList<Role> roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Two steps: read the user's ROLE_IDs from the link table, then load the matching
                // Role entities with one HQL IN query.
                ISQLQuery query = session.CreateSQLQuery("select ROLE_ID from " + Tables.ACL_USERS_TO_ROLES + " where USER_ID = :userid");
                query.AddScalar("ROLE_ID", NHibernate.NHibernateUtil.Int32);

                query.SetInt32("userid", userID);

                IList<int> roleIDs = query.List<int>();
                if (roleIDs != null && roleIDs.Count > 0)
                {
                    // The IDs are copied into an int array before being bound as the IN list.
                    int[] rolesArray = new int[roleIDs.Count];

                    int i = 0;
                    foreach (int rl in roleIDs)
                    {
                        rolesArray[i] = rl;
                        i++;
                    }

                    // A linked ID that has no Role row is simply missing from the result; the
                    // result order is not set.
                    IQuery roleQuery = session.CreateQuery("from Role r where r.ID in (:rolelist) ");
                    roleQuery.SetParameterList("rolelist" , rolesArray);
                    roles = roleQuery.List<Role>();
                }
            }

            return roles;
        }

        #endregion

        #region GetGroupRoles

        /// <summary>
        /// Get a group roles
        /// </summary>
        /// <param name="groupIDs"></param>
        /// <returns></returns>
        public IList<Role> GetGroupRoles(IList<int> groupIDs)
        {
            IList<Role> roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Looks up the roles of several groups at once by binding groupIDs as an IN list.
                // A role linked to two of the groups appears twice in roleIDs: groups [1, 2] both
                // linking role 4 give [4, 4], but the HQL IN below returns role 4 once.
                ISQLQuery query = session.CreateSQLQuery("select ROLE_ID from " + Tables.ACL_GROUPS_TO_ROLES + " where GROUP_ID in (:groupid)");

                query.AddScalar("ROLE_ID", NHibernate.NHibernateUtil.Int32);

                query.SetParameterList("groupid", groupIDs);

                IList<int> roleIDs = query.List<int>();

                // As in GetUserRoles, no linked roles leaves roles null.
                if (roleIDs != null && roleIDs.Count > 0)
                {
                    int[] rolesArray = new int[roleIDs.Count];

                    int i = 0;
                    foreach (int rl in roleIDs)
                    {
                        rolesArray[i] = rl;
                        i++;
                    }

                    IQuery roleQuery = session.CreateQuery("from Role r where r.ID in (:rolelist) ");
                    roleQuery.SetParameterList("rolelist", rolesArray);
                    roles = roleQuery.List<Role>();
                }
            }

            return roles;
        }

        #endregion

        #region GetRoleParents

        /// <summary>
        /// Get all parents
        /// </summary>
        /// <param name="roleID"></param>
        /// <returns></returns>
        public IList<Role> GetRoleParents(int roleID)
        {
            IList<Role> roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Covers direct parents only; RoleParents returns null when the role has no parent
                // links, and so does this method.
                roles = RoleParents(roleID, session);
            }

            return roles;
        }

        #endregion

        #region UpdateRecordsRolesToRoles

        /// <summary>
        /// Replaces the role's whole parent set in one transaction: every row with this ROLE_ID is
        /// deleted, then one row is inserted per entry in roleParents.
        /// </summary>
        public bool UpdateRecordsRolesToRoles(int roleID, List<int> roleParents)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        ISQLQuery deletequery = session.CreateSQLQuery("delete from " + Tables.ACL_ROLES_TO_ROLES + " where ROLE_ID = :roleid");
                        deletequery.SetInt32("roleid", roleID);
                        deletequery.ExecuteUpdate();

                        // There is no existence check here, unlike RolesToRoles, so an ID listed
                        // twice is inserted twice. An empty list leaves the role with no parents,
                        // and a null list throws, is caught, and the delete is not committed.
                        foreach (int iParent in roleParents)
                        {
                            ISQLQuery insertquery = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ROLES_TO_ROLES + " (ROLE_ID, PARENT_ROLE_ID) VALUES ( :role , :parent )");
                            insertquery.SetInt32("role", roleID);
                            insertquery.SetInt32("parent", iParent);
                            insertquery.ExecuteUpdate();
                        }

                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to commit transaction in UpdateRecordsRolesToRoles function", ex);
                bResult = false;
            }

            return bResult;
        }

        #endregion

        #region UpdateRecordUserToRoles

        /// <summary>
        /// Update a user to roles record
        /// </summary>
        /// <param name="userID">user id</param>
        /// <param name="roles">List of roles to update</param>
        /// <returns></returns>
        public bool UpdateRecordUserToRoles(int userID , List<int> roles)
        {
            bool bResult = false;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction trans = session.BeginTransaction())
                {
                    // The outer overload owns the session and transaction and commits only when
                    // the inner overload reports success; it has no try, so a failure to open the
                    // session reaches the caller.
                    bResult = UpdateRecordUserToRoles(userID, roles, session);

                    if (bResult)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        // Rolling back undoes the delete when one of the inserts failed, so the
                        // user keeps the links they had before.
                        trans.Rollback();
                    }
                }
            }

            return bResult;
        }
        #endregion
        #region UpdateRecordUserToRoles

        /// <summary>
        /// Update a user to roles record
        /// </summary>
        /// <param name="userID">user id</param>
        /// <param name="roles">List of roles to update</param>
        /// <returns></returns>
        public bool UpdateRecordUserToRoles(int userID, List<int> roles , ISession session)
        {
            // Works in the caller's session and never commits. The delete runs even when roles is
            // null, so passing null clears all of the user's roles; user 3 holding [1, 2] given
            // [2, 5] ends with [2, 5].
            bool bResult = true;
            try
            {
                ISQLQuery deletequery = session.CreateSQLQuery("delete from " + Tables.ACL_USERS_TO_ROLES + " where USER_ID = :userid");

                deletequery.SetInt32("userid", userID);
                deletequery.ExecuteUpdate();

                if (roles != null)
                {
                    foreach (int iRole in roles)
                    {
                        ISQLQuery insertquery = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_USERS_TO_ROLES + " (USER_ID, ROLE_ID) VALUES( :user , :role)");
                        insertquery.SetInt32("user", userID);
                        insertquery.SetInt32("role", iRole);
                        insertquery.ExecuteUpdate();
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and false is returned without rethrowing, so the calling
                // overload rolls back whatever ran before the failure.
                _logger.Error("Failed to commit transaction in UpdateRecordUserToRoles function", ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion
        
        #region UpdateRecordGroupToRoles

        /// <summary>
        /// Update a group to roles record
        /// </summary>
        /// <param name="groupID">group id</param>
        /// <param name="roles">List of roles to update</param>
        /// <returns></returns>
        public bool UpdateRecordGroupToRoles(int groupID, List<int> roles)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // Uses the same replace pattern as for users, but roles is not
                        // null-checked: a null list throws at the foreach, is caught, and the
                        // delete is not committed.
                        ISQLQuery deletequery = session.CreateSQLQuery("delete from " + Tables.ACL_GROUPS_TO_ROLES + " where GROUP_ID = :groupid");

                        deletequery.SetInt32("groupid", groupID);
                        deletequery.ExecuteUpdate();

                        foreach (int iRole in roles)
                        {
                            ISQLQuery insertquery = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_GROUPS_TO_ROLES + " (GROUP_ID, ROLE_ID) VALUES( :group , :role)");
                            insertquery.SetInt32("group", groupID);
                            insertquery.SetInt32("role", iRole);
                            insertquery.ExecuteUpdate();
                        }

                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to commit transaction in UpdateRecordGroupToRoles function", ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion           
        #region GetAllRolesAndUserRoles
        /// <summary>
        /// Get all roles and the user roles if exist
        /// this is all in order to check which role is checked for this user
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IList GetAllRolesAndUserRoles(int userID )
        {
            IList roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Returns one row per role, with USER_ID filled where the user holds the role and
                // null otherwise. The user filter sits in the ON clause rather than WHERE, so
                // roles the user lacks still appear. Each row is an object[] of ID, NAME, USER_ID.
                ISQLQuery query = session.CreateSQLQuery("SELECT a.ID , a.NAME , b.USER_ID FROM " + Tables.ACL_ROLES +" a LEFT OUTER JOIN " + Tables.ACL_USERS_TO_ROLES + " b ON a.ID = b.ROLE_ID AND b.USER_ID = :userid");
                query.SetInt32("userid", userID);
                roles = query.List();
            }

            return roles;
        }
        #endregion
        #region GetAllRolesAndGroupRoles
        /// <summary>
        ///  Get all roles and the group roles if exist
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public IList GetAllRolesAndGroupRoles(int groupID)
        {
            IList roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Same shape for a group: a null GROUP_ID marks roles the group does not hold.
                ISQLQuery query = session.CreateSQLQuery("SELECT a.ID , a.NAME , b.GROUP_ID FROM " + Tables.ACL_ROLES + " a LEFT OUTER JOIN " + Tables.ACL_GROUPS_TO_ROLES + " b ON a.ID = b.ROLE_ID AND b.GROUP_ID = :groupid ");
                query.SetInt32("groupid", groupID);
                roles = query.List();
            }

            return roles;
        }
        #endregion
        #region Duplicate Role
        /// <summary>
        /// Creates a copy of a role with a new unique name and the same parents, children and
        /// resource permissions, all in one transaction. roleName and roleDes must be non-null,
        /// since both are trimmed.
        /// </summary>
        public bool DuplicateRole(int roleID, string roleName , string roleDes)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        bool bCheck = true;
                        string sRoleName = roleName.Trim();

                        // The suffix is appended before the first check, so the copy's name always
                        // differs from roleName: "sales" tries "sales_copy", then
                        // "sales_copy_copy" if that exists, and so on until no role has the name.
                        while (bCheck)
                        {
                            sRoleName += "_copy";

                            IQuery roleQuery = session.CreateQuery("from Role r where r.Name = :name ");
                            roleQuery.SetString("name", sRoleName);

                            // UniqueResult yields null when the candidate name is free, which ends
                            // the loop; more than one role with the candidate name makes it throw.
                            Role rol = roleQuery.UniqueResult<Role>();
                            if (rol == null)
                            {
                                bCheck = false;
                            }
                        }

                        // An empty or whitespace-only description is kept as passed; any other
                        // gets the prefix, in front of the untrimmed text.
                        if(roleDes.Trim().Length > 0)
                        {
                            roleDes = "Copy of " + roleDes;
                        }

                        //insert a record to roles
                        Role role = new Role(sRoleName, roleDes, '1');
                        session.Save(role);
                        // Flush writes the new row before role.ID is read and used by the raw SQL
                        // link and permission inserts that follow.
                        session.Flush();

                        //Get the new record ID
                        int iNewRecordID = Convert.ToInt32(role.ID);

                        //we are done with the Role table at this point / the rest of the records are with ReleRoles and EntityToResources tables

                        //get all the parents IDs            
                        List<int> parents = GetAllRoleParentsIDs(roleID, session);
                        // children holds only the new ID, so RolesToRoles links the copy under
                        // each direct parent of the source role: parents [2, 3] give links copy→2
                        // and copy→3.
                        List<int> children = new List<int>();
                        children.Add(iNewRecordID);
                        //we have a list of all role parents we need to record the new children to his parents
                        RolesToRoles(parents, children, session);

                        //now we need to add the new role  to his parents
                        List<int> newRecordParentsList = children;
                        // newRecordParentsList is the same list object as children, so the copy
                        // becomes a parent of every direct child of the source role: children [7]
                        // give the link 7→copy.
                        List<int> newRecordRoles = GetAllRolechildrenIDs(roleID, session);
                        RolesToRoles(newRecordParentsList, newRecordRoles, session);

                        //the last thing that we need to do is to record the rights that he has to the resources that he has right now
                        AddRoleToResources(iNewRecordID, roleID, session);

                        // The name search, insert, links and permission copy commit together; an
                        // exception in any step drops all of them and the method returns false.
                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to commit transaction in DuplicateRole function", ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion
        #region DeleteUsersFromUSerRoles
        /// <summary>
        /// Delete users from a role
        /// </summary>
        /// <param name="roleID">the browsed role ID</param>
        /// <param name="usersID">list of users id to remove from the role</param>
        /// <returns></returns>
        public bool DeleteUsersFromRole( int roleID , List<int> usersID )
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // Removes only the listed users' links to this one role, leaving their
                        // links to other roles; a null usersID throws at Count, is caught, and the
                        // method returns false.
                        ISQLQuery query = session.CreateSQLQuery("delete from " + Tables.ACL_USERS_TO_ROLES +" where USER_ID in (:users) and ROLE_ID = :id");
                        query.SetInt32("id", roleID);

                        int[] arr = new int[usersID.Count];

                        int index = 0;
                        foreach (int user in usersID)
                        {
                            arr[index] = user;
                            index++;
                        }

                        query.SetParameterList("users", arr);

                        query.ExecuteUpdate();

                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete users from role with id " + roleID.ToString() , ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion
        #region GetRoleResources
        /// <summary>
        ///  Get role resources
        /// </summary>
        /// <param name="roleID"></param>
        /// <returns></returns>
        public IList GetRoleResources(int roleID)
        {
            IList roles = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The left join keeps permission rows whose RESOURCE_ID has no resource row, with
                // NAME and DESCRIPTION null. Each row is an object[] of RESOURCE_ID, NAME,
                // DESCRIPTION, IS_ALLOWED, filtered on the same ENTITY_TYPE value that every
                // permission insert here writes.
                ISQLQuery query = session.CreateSQLQuery("select a.RESOURCE_ID, b.NAME, b.DESCRIPTION, a.IS_ALLOWED from " + Tables.ACL_ENTITIES_TO_RESOURCES +" a left outer join " + Tables.ACL_RESOURCES + " b on a.RESOURCE_ID = b.ID where a.ENTITY_ID = :id and a.ENTITY_TYPE = '1'");
                query.SetInt32("id", roleID);
                roles = query.List();
            }

            return roles;
        }
        #endregion
        #region DeleteRole
        /// <summary>
        /// Delete a given role
        /// </summary>
        /// <param name="roleID"></param>
        /// <returns></returns>
        public bool DeleteRole(int roleID)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {

                    // Every delete runs in one transaction, so a failure part way leaves all of
                    // the role's rows in place. Link rows are removed before the role row, so none
                    // remain naming the deleted role.
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        //from the UserToRoles
                        ISQLQuery query = session.CreateSQLQuery("Delete from " + Tables.ACL_USERS_TO_ROLES + " where ROLE_ID = :id");
                        query.SetInt32("id", roleID);
                        query.ExecuteUpdate();

                        //from the rolestoroles table
                        ISQLQuery querydelrolestoroles = session.CreateSQLQuery("Delete from " + Tables.ACL_ROLES_TO_ROLES + " where ROLE_ID = :roleid or PARENT_ROLE_ID = :parentid");
                        // The same ID is bound to both columns, removing the role's own parent
                        // links and every link that names it as a parent; those child roles keep
                        // their other parents.
                        querydelrolestoroles.SetInt32("roleid", roleID);
                        querydelrolestoroles.SetInt32("parentid", roleID);
                        querydelrolestoroles.ExecuteUpdate();

                        //from the GroupToRoles
                        ISQLQuery querydelgrouptoroles = session.CreateSQLQuery("Delete from " + Tables.ACL_GROUPS_TO_ROLES + " where ROLE_ID = :id");
                        querydelgrouptoroles.SetInt32("id", roleID);
                        querydelgrouptoroles.ExecuteUpdate();

                        //from the EntityToResource
                        ISQLQuery queryEntityResource = session.CreateSQLQuery("Delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :id and ENTITY_TYPE = '1'");
                        queryEntityResource.SetInt32("id", roleID);
                        queryEntityResource.ExecuteUpdate();

                        //at the final stage remove the role it self
                        IQuery roleQuery = session.CreateQuery("Delete from Role r where r.ID = :id ");
                        roleQuery.SetInt32("id", roleID);
                        roleQuery.ExecuteUpdate();

                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to commit transaction in delete role function", ex);
                bResult = false;
            }
            return bResult;

        }
        #endregion
        #region DeleteRoleParents
        /// <summary>
        /// Removes only the listed parent links of roleID; other parents and any children stay, so
        /// parents [2, 3, 4] with roleParents [3] leave [2, 4].
        /// </summary>
        public bool DeleteRoleParents(int roleID , List<int> roleParents)
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        ISQLQuery query = session.CreateSQLQuery("Delete from " + Tables.ACL_ROLES_TO_ROLES + " where PARENT_ROLE_ID in (:roles) and ROLE_ID = :id");
                        query.SetInt32("id", roleID);

                        int[] arr = new int[roleParents.Count];

                        int index = 0;
                        foreach (int role in roleParents)
                        {
                            arr[index] = role;
                            index++;
                        }

                        query.SetParameterList("roles", arr);

                        query.ExecuteUpdate();

                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete role parents role id: " + roleID.ToString() , ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion
        #region UpdateRoleResources
        /// <summary>
        /// Applies a permission diff for one role in a fixed order: delete, insert, then update,
        /// all in one transaction. deleteList may be null or empty and is then skipped. A null
        /// newList or updateList throws, is caught, and the deletes are rolled back with everything
        /// else.
        /// </summary>
        public bool UpdateRoleResources(int roleID, List<int> deleteList, List<ResourceForUpdate> updateList, List<ResourceForUpdate> newList )
        {
            bool bResult = false;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        #region Delete
                        if (deleteList != null && deleteList.Count > 0)
                        {
                            int[] arr = new int[deleteList.Count];

                            int index = 0;
                            foreach (int res in deleteList)
                            {
                                arr[index] = res;
                                index++;
                            }


                            ISQLQuery query = session.CreateSQLQuery("Delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :entityid and ENTITY_TYPE = '1' and RESOURCE_ID in (:resources) ");
                            query.SetInt32("entityid", roleID);
                            query.SetParameterList("resources", arr);

                            query.ExecuteUpdate();
                        }
                        #endregion
                        // Distinct uses a comparer that treats entries with the same ResourceID as
                        // equal; nothing checks the new entries against rows already stored for
                        // the role.
                        newList = newList.Distinct(new LambdaComparer<ResourceForUpdate>((a, b) => a.ResourceID == b.ResourceID)).ToList();

                        #region New
                        foreach (ResourceForUpdate res in newList)
                        {
                            ISQLQuery query = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + " (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) VALUES( :roleid , :resid , '1' , :allowed ) ");
                            query.SetInt32("roleid", roleID);
                            query.SetInt32("resid", res.ResourceID);
                            query.SetEnum("allowed", res.PermissionType);
                            query.ExecuteUpdate();
                        }
                        #endregion
                        #region Update
                        // Updates run after inserts, so a resource in both newList and updateList
                        // ends with the updateList permission; an update for a resource with no
                        // row changes nothing and raises no error.
                        foreach (ResourceForUpdate res in updateList)
                        {
                            ISQLQuery query = session.CreateSQLQuery("Update " + Tables.ACL_ENTITIES_TO_RESOURCES + " set IS_ALLOWED = :allowed where ENTITY_ID = :entityid and RESOURCE_ID = :resid and ENTITY_TYPE = '1' ");
                            query.SetEnum("allowed", res.PermissionType);
                            query.SetInt32("entityid", roleID);
                            query.SetInt32("resid", res.ResourceID);
                            query.ExecuteUpdate();
                        }
                        #endregion
                        trans.Commit();
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to UpdateRoleResources", ex);
                bResult = false;
            }

            return bResult;
        }
        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Link roles to roles
        /// </summary>
        /// <param name="children"></param>
        /// <param name="parents"></param>
        /// <param name="session"></param>
        private void RolesToRoles(List<int> parents, List<int> children, ISession session)
        {
            // Inserts a child→parent link for every pair not already present, in the caller's
            // session and without committing. Parents [2, 3] with children [9] check 9→2 and 9→3,
            // and because each insert executes at once, a pair repeated in the input is inserted
            // only once.
            foreach (int parent in parents)
            {
                foreach (int child in children)
                {
                    ISQLQuery query = session.CreateSQLQuery("select count(*) from " + Tables.ACL_ROLES_TO_ROLES + " where PARENT_ROLE_ID = :parent and ROLE_ID = :child");
                    query.SetInt32("parent", parent);
                    query.SetInt32("child", child);
                    // count(*) always returns exactly one row, so the conversion always receives a
                    // number.
                    int iCount = Convert.ToInt32(query.UniqueResult());

                    if (iCount == 0)
                    {
                        // The column order is (ROLE_ID, PARENT_ROLE_ID), so the child goes in
                        // ROLE_ID even though the parameters are bound parent first.
                        ISQLQuery insertquery = session.CreateSQLQuery("insert into " + Tables.ACL_ROLES_TO_ROLES + "(ROLE_ID, PARENT_ROLE_ID) VALUES( :child , :parent )");
                        insertquery.SetInt32("parent", parent);
                        insertquery.SetInt32("child", child);
                        insertquery.ExecuteUpdate();
                    }

                }
            }
        }

        /// <summary>
        /// Get all parents of particular role
        /// </summary>
        /// <param name="roleID"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        private IList<Role> RoleParents(int roleID, ISession session)
        {
            // Returns null rather than an empty list when there are no parent links; otherwise one
            // Role per distinct linked parent ID.
            IList<Role> roles = null;

            ISQLQuery query = session.CreateSQLQuery("select PARENT_ROLE_ID from " + Tables.ACL_ROLES_TO_ROLES + " where ROLE_ID = :roleid");
            query.SetInt32("roleid", roleID);

            // Without AddScalar the raw column values come back untyped and are bound directly as
            // the IN list.
            IList rolesList = query.List();

            if (rolesList != null && rolesList.Count > 0)
            {
                IQuery roleQuery = session.CreateQuery("from Role r where r.ID in (:rolelist) ");
                roleQuery.SetParameterList("rolelist", rolesList);
                roles = roleQuery.List<Role>();
            }


            return roles;
        }

        /// <summary>
        /// Get all parents
        /// </summary>
        /// <returns></returns>
        private List<int> GetAllRoleParentsIDs(int roleID, ISession session)
        {
            // Reads only direct parents, one level deep, with no recursion, and returns an empty
            // list, never null, when there are none; the IDs match GetParents but are read without
            // the join to the roles table.
            List<int> fullList = new List<int>();

            ISQLQuery query = session.CreateSQLQuery("select a.PARENT_ROLE_ID from " + Tables.ACL_ROLES_TO_ROLES + " a where a.ROLE_ID = :id ");
            query.AddScalar("PARENT_ROLE_ID", NHibernate.NHibernateUtil.Int32);
            query.SetInt32("id", roleID);

            foreach (int iVal in query.List<int>())
            {
                fullList.Add(iVal);
            }

            return fullList;
        }

        /// <summary>
        /// Get all children
        /// </summary>
        /// <returns></returns>
        private List<int> GetAllRolechildrenIDs(int roleID, ISession session)
        {
            // Returns only direct children, as an empty list when there are none; without
            // AddScalar, List<int> takes the column values in whatever form the driver returns
            // them.
            List<int> fullList = new List<int>();

            ISQLQuery query = session.CreateSQLQuery("select a.ROLE_ID from " + Tables.ACL_ROLES_TO_ROLES + " a where a.PARENT_ROLE_ID = :id ");
            query.SetInt32("id", roleID);

            foreach (int iVal in query.List<int>())
            {
                fullList.Add(iVal);
            }

            return fullList;
        }
        /// <summary>
        /// Add all resources that the clone (old) role have to the new role
        /// </summary>
        /// <param name="newRoleID">the new role ID</param>
        /// <param name="roleID">the clone role ID</param>
        /// <param name="session">current opened session</param>
        private void AddRoleToResources(int newRoleID, int roleID, ISession session)
        {
            // Copies every permission row of the source role having the shown ENTITY_TYPE to
            // newRoleID, keeping each IS_ALLOWED value; nothing checks for rows the new role
            // already has.
            ISQLQuery query = session.CreateSQLQuery("select a.RESOURCE_ID , a.IS_ALLOWED from " + Tables.ACL_ENTITIES_TO_RESOURCES + " a where a.ENTITY_ID = :id and a.ENTITY_TYPE = '1' ");
            query.SetInt32("id", roleID);

            foreach (object[] currObject in query.List())
            {
                ISQLQuery queryInsert = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + " (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) VALUES ( :entity , :res , '1' , :isAllowed )");
                queryInsert.SetInt32("entity", newRoleID);
                // Row values come back as untyped objects, so the resource ID is converted through
                // its trimmed string form.
                queryInsert.SetInt32("res", int.Parse(currObject[0].ToString().Trim()));
                // Enum.Parse accepts a member name or a numeric string; stored text that is
                // neither throws, which fails the whole duplicate.
                queryInsert.SetEnum("isAllowed", (ACLPermissionType)Enum.Parse(typeof(ACLPermissionType), currObject[1].ToString()));
                queryInsert.ExecuteUpdate();
            }
        }
        
        private void AddNewRoleToLogoutResource(int roleID, ISession session)
        {
            // The logout resource is found by its fixed NAME. No matching row makes UniqueResult
            // null and ToString throw, and two matching rows make UniqueResult throw; either way
            // Add's transaction fails and the role is not stored.
            int logoutResId = int.Parse(session.CreateSQLQuery("select ID from " + Tables.ACL_RESOURCES + " where NAME = 'control_panel_menu_logout' ").UniqueResult().ToString().Trim());

            // Runs inside Add's transaction after the role has been flushed, writing ENTITY_TYPE
            // and IS_ALLOWED as the literal values shown.
            ISQLQuery queryInsert = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + " (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) VALUES( :roleid , :resid , '1', '1')");
            queryInsert.SetInt32("roleid", roleID);
            queryInsert.SetInt32("resid", logoutResId);
            queryInsert.ExecuteUpdate();
        }
        #endregion

        #region constants

        public const string BRAVATIA_AGENT_QUERY_ROLE_NAME = "agent_query_role";

        public const string BRAVATIA_BRAVATIA_USERS_ROLE_NAME = "bravatia_users_role";

        public const string BRAVATIA_ADMIN_ROLE_NAME = "admin_role";

        public const string BRAVATIA_CONFIG_ROLE_NAME = "config_role";

        public const string BRAVATIA_GUEST_ROLE_NAME = "guest_role";

        #endregion

        #region fields
        
        /// <summary>
        /// CustomerName is a public, writable field read at each OpenSession call, so changing it
        /// sends later calls to the sessions produced for the new name; a call already running
        /// keeps the session it opened.
        /// </summary>
        public string CustomerName;

        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RoleRepository));
        #endregion
    }
}
