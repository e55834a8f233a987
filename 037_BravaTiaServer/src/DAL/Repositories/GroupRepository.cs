/*
 * Reads, writes and deletes Group entities through NHibernate sessions opened per customer name,
 * mixing Criteria, QueryOver, HQL and raw SQL against the group, relation, option and ACL tables.
 * Most public methods open and dispose their own session, while overloads that take an ISession
 * leave the transaction to the caller. Two built-in groups are looked up by name once and cached
 * in static fields. The all-groups group is the default parent of new or parentless groups and the
 * root for top-level queries. Hierarchy walks recurse through parent links with one query per
 * level, and deletion removes a group's relation, option, membership and permission rows in one
 * transaction before removing or downgrading the entity itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using FetchMode = NHibernate.FetchMode;

namespace BravaTia.Server.DAL.Repositories
{
	public class GroupRepository : IGroupRepository
	{
		/// <summary>
		/// Serves two purposes: it is the default page size in GetGroupsList and the length limit
		/// for names in GetByNameSource and GetByOriginalName, where a longer name is cut to its
		/// first 99 characters by Substring(0, 99).
		/// </summary>
		private const int MAX_GROUPS_IN_GROUPS_FILTER = 100;
		public const string BRAVATIA_EVERYONE_GROUP_NAME = "BravaTia_Everyone";
		public const string BRAVATIA_ALL_GROUPS_GROUP_NAME = "BravaTia Groups";
		/// <summary>
		/// Passed to every OpenSession call, so each repository instance reads and writes only the
		/// database selected for that name.
		/// </summary>
		private readonly string _customerName;
		static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public GroupRepository(string custName)
		{
			_customerName = custName;
		}

		/// <summary>
		/// Caches for the two built-in groups. They are filled on the first read of the properties
		/// below and shared by all instances, whatever their customer name.
		/// </summary>
		static Group _bravaTiaGroupsGroup;
		static Group _bravaTiaEveryoneGroup;

		/// <summary>
		/// BravaTia super group
		/// </summary>
		public static Group BravaTiaAllGroupsGroup
		{
			get
			{
				// Looks the group up by name with the System creation source, through a repository
				// built with the name "none", and keeps the result. A null result is stored as
				// null, so the lookup runs again on the next read.
				return _bravaTiaGroupsGroup ?? (_bravaTiaGroupsGroup = new GroupRepository("none").GetByNameSource(BRAVATIA_ALL_GROUPS_GROUP_NAME, EntityCreationSource.System, false, null));
			}
		}

		/// <summary>
		/// BravaTia_Everyone group
		/// </summary>
		public static Group BravaTiaEveryoneGroup
		{
			get
			{
				// Uses the same lazy caching as the property above. While the lookup returns null,
				// it is retried on every read.
				return _bravaTiaEveryoneGroup ?? (_bravaTiaEveryoneGroup = new GroupRepository("none").GetByNameSource(BRAVATIA_EVERYONE_GROUP_NAME, EntityCreationSource.System, false, null));
			}
		}

		/// <summary>
		/// Shared by both Add overloads; the session must be open and the caller commits.
		/// handleParent puts a group without parents under the all-groups group. The user and
		/// computer flags add the new group to each member's own collection, so both sides of the
		/// membership hold the link.
		/// </summary>
		private void AddGroup(ISession session, Group group, bool updateusers, bool handleParent, bool updateComputers)
		{
			// OriginalName defaults to the current name, so a group saved without one can still be
			// matched later by GetByOriginalName.
			if (group.OriginalName == null)
			{
				group.OriginalName = group.GroupName;
			}

			if (handleParent)
			{
				if (group.ParentGroups == null || group.ParentGroups.Count == 0)
				{
					group.ParentGroups = new List<Group>(1) {BravaTiaAllGroupsGroup};
				}
			}

			// Saved before the member loops, so the group is already persistent when users and
			// computers are saved with a reference to it.
			session.Save(group);
			if (updateusers)
			{
				UpdateUsers(session, group);
			}

			if (updateComputers)
			{
				UpdateComputers(session, group);
			}

			// Set after Save on the persistent object, so the value is written when the session
			// flushes, such as at the commit in Add(Group, bool, bool).
			group.LastModified = DateTime.UtcNow;
		}

		/// <summary>
		/// Runs inside the caller's session and transaction and never updates computer memberships.
		/// </summary>
		public void Add(ISession session, Group group, bool updateusers, bool handleParent)
		{
			AddGroup(session, group, updateusers, handleParent, false);
		}

		/// <summary>
		/// Opens its own session and transaction and always applies the default parent rule. An
		/// exception from AddGroup is not caught here, so the transaction is never committed and is
		/// rolled back when disposed.
		/// </summary>
		public void Add(Group group, bool updateusers, bool updateComputers)
		{
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				using (ITransaction trans = session.BeginTransaction())
				{
					AddGroup(session, group, updateusers, true, updateComputers);
					trans.Commit();
				}
			}
		}
		
		/// <summary>
		/// Shared by both Update overloads. Exceptions are logged and swallowed here, so callers
		/// never see a failure from this step.
		/// </summary>
		private void UpdateGroup(ISession session, Group group)
		{
			try
			{
    			// Checking IsInitialized keeps a lazy ParentGroups collection from being loaded.
    			// Only an already loaded list that is null or empty is replaced with the
    			// all-groups group.
    			if (NHibernateUtil.IsInitialized(group.ParentGroups))
                {
    				if (group.ParentGroups == null || group.ParentGroups.Count == 0)
    				{
    					group.ParentGroups = new List<Group>(1) {BravaTiaAllGroupsGroup};
    				}
    			}

				group.LastModified = DateTime.UtcNow;
                _logger.Info($"Last modified of group {group.GroupName} is {group.LastModified.ToString()}");
				session.Update(group);
			}
			catch (Exception Ex)
			{
				_logger.Error("Exception in updating group ID = " + group.ID.ToString() + " in existing session ", Ex);
			}
		}

		/// <summary>
		/// Adds the group to each member's Groups collection and saves the user. A null Users list
		/// does nothing.
		/// </summary>
		private void UpdateUsers(ISession session, Group group)
		{
			if (group.Users != null)
			{
				foreach (User user in group.Users)
				{
					user.Groups.Add(group);
					session.SaveOrUpdate(user);
				}
			}
		}

		/// <summary>
		/// Works like UpdateUsers, but for computers. A computer with no ComputerGroups list gets a
		/// new one before the group is added.
		/// </summary>
		private void UpdateComputers(ISession session, Group group)
		{
			if (group.Computers != null)
			{
				foreach (Computer comp in group.Computers)
				{
					if (comp.ComputerGroups == null)
					{
						comp.ComputerGroups = new List<Group>();
					}

					comp.ComputerGroups.Add(group);
					session.SaveOrUpdate(comp);
				}
			}
		}
		
		/// <summary>
		/// Updates a group in an existing session. When using this function (as opposed to Update(Group group)),
		/// the transaction management is handled solely by the calling function.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="group"></param>
		public void Update(ISession session, Group group)
		{
			// Nothing is flushed here; writes reach the database when the caller flushes or
			// commits. Errors are logged inside UpdateGroup and are not rethrown.
			_logger.Debug("Updating Group ID = " + group.ID.ToString() + " in existing session");
			UpdateGroup(session, group);
		}

		/// <summary>
		/// Update an existing group
		/// </summary>
		/// <param name="group"></param>
		/// <returns></returns>
		public void Update(Group group)
		{
			// UpdateGroup catches its own exceptions, so the commit still runs after a failed
			// update. The outer catch only sees errors from opening the session or transaction, or
			// from the commit.
			_logger.Debug("Updating Group ID = " + group.ID.ToString());

			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					using (ITransaction trans = session.BeginTransaction())
					{
						UpdateGroup(session, group);
						trans.Commit();
					}
				}
			}
			catch (Exception Ex)
			{
				_logger.Error("Exception in updating group ID = " + group.ID.ToString(), Ex);
			}
		}

		/// <summary>
		/// Lazy fetch of Group
		/// </summary>
		/// <param name="groupID"></param>
		/// <returns></returns>
		public Group GetByIdLazy(int groupID)
		{
			// No collection is initialized and the session closes on return. Reading any lazily
			// mapped collection of the result afterwards fails under NHibernate's lazy loading
			// rules. An unknown ID returns null.
			Group result = null;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				result = session.QueryOver<Group>()
					.Where(g => g.ID == groupID)
					.SingleOrDefault();
			}

			return result;
		}

		/// <summary>
		/// Get group information by id
		/// </summary>
		/// <param name="groupID"></param>
		/// <returns></returns>
		public Group GetById(int groupID)
		{
			// Initializes all four mapped collections (parents, users, projects and computers)
			// before the session closes.
			return GetById(groupID, true, null);
		}

		public Group GetById(int groupID, bool initAllProxies, IList<MappingProxyType> initProxiesList = null)
		{
			// Opens and closes its own session around the session overload. initProxiesList is
			// consulted only when initAllProxies is false.
			Group result = null;

			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				result = GetById(groupID, session, initAllProxies, initProxiesList);
			}

			return result;
		}

		public Group GetById(int groupID, ISession session, bool initAllProxies = true, IList<MappingProxyType> initProxiesList = null)
		{
			// Uses the caller's session and does not close it; an unknown ID returns null. With
			// initAllProxies false and a null or empty list, the collections stay uninitialized.
			Group result = session.CreateCriteria<Group>()
				.Add(Restrictions.Eq("ID", groupID))
				.UniqueResult<Group>();
			if (result != null)
			{
				if (initAllProxies || initProxiesList != null && initProxiesList.Count > 0)
				{
					InitProxies(initAllProxies, initProxiesList, result);
				}
			}

			return result;
		}

		public Group GetProjectGroupById(int groupID, bool initProxies)
		{
			// Loads the group with its Projects collection fetched by a join in the same query, so
			// Projects can be read after the session closes. Any exception is logged and null is
			// returned, the same as for a missing ID.
			Group group = null;
			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					group = session.CreateCriteria<Group>()
						.SetFetchMode("Projects", FetchMode.Join)
						.Add(Restrictions.Eq("ID", groupID))
						.UniqueResult<Group>();
				}
			}
			catch (Exception Ex)
			{
				_logger.Error("Exception in GetById of group ID = " + groupID.ToString(), Ex);
				group = null;
			}

			return group;
		}

		public Group GetProjectAndUserGroupById(int groupID)
		{
			// Same as GetProjectGroupById, but Users and Projects are both joined into one query.
			Group group = null;
			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					group = session.CreateCriteria<Group>()
						.SetFetchMode("Users", FetchMode.Join)
						.SetFetchMode("Projects", FetchMode.Join)
						.Add(Restrictions.Eq("ID", groupID))
						.UniqueResult<Group>();
				}
			}
			catch (Exception Ex)
			{
				_logger.Error("Exception in GetById of group ID = " + groupID.ToString(), Ex);
				group = null;
			}

			return group;
		}

		/// <summary>
		/// Get groups information by id's
		/// </summary>
		/// <param name="groupIDs"></param>
		/// <param name="initProxies"></param>
		/// <param name="session"></param>
		/// <returns></returns>
		public IList<Group> GetByIDs(IList<int> groupIDs, bool initProxies = false, ISession session = null)
		{
			// A null or empty ID list returns an empty array without touching the database.
			if (groupIDs.IsNullOrEmpty()) return new Group[0];

			var criterion = Restrictions.In(
				Projections.Property<Group>(group => group.ID),
				groupIDs.ToArray()
				);
			var subGroupsQuery = QueryOver.Of<Group>().Where(criterion);
			// The using block disposes a session only when one was opened here, because using on a
			// null reference does nothing. A session passed in stays open and is reached through
			// the _ ?? session fallback.
			using (var _ = session == null ? SessionProducer.Instance.OpenSession(_customerName) : null)
			{
				var groups = subGroupsQuery.GetExecutableQueryOver(_ ?? session).List();
				// With initProxies, Users and Computers are loaded while the session is still
				// open. They stay readable after a session opened here closes on return.
				if (initProxies)
				{
					foreach (Group group in groups)
					{
						NHibernateUtil.Initialize(group.Users);
						NHibernateUtil.Initialize(group.Computers);
					}
				}

				return groups;
			}
		}

		/// <summary>
		/// Retreives all groups in the db
		/// </summary>
		/// <returns></returns>
		public IList<Group> GetAll(bool bDisplayDisabled)
		{
			// With bDisplayDisabled false, only rows with IsValid '1' come back. Sorting on
			// upper(GroupName) makes the order case-insensitive, unlike the QueryOver overload
			// below, which sorts on the raw name.
			IList<Group> result = null;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				string szQuery = string.Format("from Group g {0} order by upper(g.GroupName) asc",
					(bDisplayDisabled == false) ? " where g.IsValid = '1'" : "");
				result = session.CreateQuery(szQuery).List<Group>();
			}

			return result;
		}

		/// <summary>
		/// Returns groups depend on params
		/// </summary>
		/// <param name="onlyComputerGroups">if true then returns only computer groups</param>
		/// <param name="onlyUserGroups">if true then returns only user groups</param>
		/// <param name="onlyEnabled">if true then returns only enabled groups</param>
		/// <returns></returns>
		public IList<Group> GetAll(bool onlyComputerGroups, bool onlyUserGroups, bool onlyEnabled)
		{
			// The flags add conditions joined by AND. Passing both onlyComputerGroups and
			// onlyUserGroups returns only groups marked as both, and passing all false returns
			// every group.
			IList<Group> result = null;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				var ql = session.QueryOver<Group>();
				if (onlyComputerGroups)
				{
					ql.Where(g => g.IsComputersGroup == '1');
				}

				if (onlyUserGroups)
				{
					ql.Where(g => g.IsUsersGroup == '1');
				}

				if (onlyEnabled)
				{
					ql.Where(g => g.IsValid == '1');
				}

				result = ql.OrderBy(g => g.GroupName)
					.Asc
					.List();
			}

			return result;
		}

		public List<Group> GetGroupParents(Group group)
		{
			// Walks the ParentGroups collections already on the objects, depth first, with no
			// query of its own beyond lazy loading. A parent reachable by two paths appears twice:
			// group G with parents P1 and P2, both under T, gives [P1, P2, T, T]. A null group, or
			// one without parents, gives an empty list.
			var parents = new List<Group>();
			if (group == null || group.ParentGroups == null || group.ParentGroups.Count == 0)
			{
				return parents;
			}

			parents.AddRange(group.ParentGroups);
			foreach (Group parent in group.ParentGroups)
			{
				parents.AddRange(GetGroupParents(parent));
			}

			return parents;
		}

		/// <summary>
		/// Retreives all direct descendants of the specified group.
		/// If groupID is null then BravaTia super group is used as parentID
		/// </summary>
		/// <param name="groupID"></param>
		/// <param name="disabled"></param>
		/// <param name="isComputersGroup"></param>
		/// <returns></returns>
		public IList<Group> GetGroupDirectDescendants(int? groupID, bool disabled, bool isUsersGroup, bool isComputersGroup)
		{
			// Returns only groups whose CreationSource is not System, sorted by name.
			IList<Group> result = null;

			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				StringBuilder queryString = new StringBuilder("select g from Group g join g.ParentGroups pg ");
				queryString.Append("where pg.ID = :groupid ");
				// Each optional clause adds a named parameter, and the same condition binds it
				// below. Adding a clause without its binding, or a binding without its clause,
				// makes the query fail.
				if (!disabled)
				{
					queryString.Append("and g.IsValid = :isvalid ");
				}

				if (isUsersGroup)
				{
					queryString.Append("and g.IsUsersGroup = :isUsersGroup ");
				}

				if (isComputersGroup)
				{
					queryString.Append("and g.IsComputersGroup = :isComputersGroup ");
				}

				// Groups created by the System source, which include the built-in groups, are left
				// out.
				queryString.Append("and g.CreationSource <> :creationSource ");
				queryString.Append("order by g.GroupName ");
				IQuery q = session.CreateQuery(queryString.ToString());
				if (groupID != null)
				{
					q.SetInt32("groupid", groupID.Value);
				}
				else
				{
					// unite with BravaTia super group
					q.SetInt32("groupid", BravaTiaAllGroupsGroup.ID.Value);
				}

				if (!disabled)
				{
					q.SetCharacter("isvalid", '1');
				}

				if (isUsersGroup)
				{
					q.SetCharacter("isUsersGroup", '1');
				}

				if (isComputersGroup)
				{
					q.SetCharacter("isComputersGroup", '1');
				}

				q.SetString("creationSource", EntityCreationSource.System.ToString());

				_logger.Debug("****************************** Execution Start ******************************");
				// Times only the query execution, for the debug log.
				DateTime currTime = DateTime.Now;

				result = q.List<Group>();

				_logger.Debug("Execution time: " + DateTime.Now.Subtract(currTime));
				_logger.Debug("****************************** Execution END ******************************");
			}

			return result;
		}

		public List<Group> GetGroupDescendants(Group group, bool retrieveUSers)
		{
			// Starts a fresh visited set, so each call walks the tree on its own.
			return GetGroupDescendants(group, retrieveUSers, new HashSet<int?>());
		}

		private List<Group> GetGroupDescendants(Group group, bool retrieveUSers, HashSet<int?> visitedGroups)
		{
			// Returns null only for a null group. Each level runs one query in a new session for
			// the group's direct children. When retrieveUSers is true, users are fetched in that
			// query, and DistinctRootEntity removes the duplicate group rows the user join
			// produces.
			List<Group> result = new List<Group>();
			if (group != null)
			{
				visitedGroups.Add(group.ID);
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					StringBuilder queryString = new StringBuilder("select g from Group g join g.ParentGroups pg ");
					if (retrieveUSers)
					{
						queryString.Append(" left join fetch g.Users ");
					}

					queryString.Append("where pg.ID = :group");
					IQuery q = session.CreateQuery(queryString.ToString());
					if (retrieveUSers)
					{
						q.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);
					}

					// SetEntity binds the group by its identifier, so the group object need not
					// belong to this session.
					q.SetEntity("group", group);
					IList<Group> subGroups = q.List<Group>();
					if (subGroups != null)
					{
						// All children are added to the result, including those already visited;
						// only the recursion is skipped. With A→B, A→C, B→D and C→D, D is added
						// once under B and again under C, so the list holds D twice.
						result.AddRange(subGroups);
						foreach (Group subGroup in subGroups)
						{
							// Each level opens a new session, and like GetGroupDescendantIDS
							// this walk skips groups it has already visited.
							if (!visitedGroups.Add(subGroup.ID)) continue;
							List<Group> subSubGroups = GetGroupDescendants(subGroup, retrieveUSers, visitedGroups);
							if (subSubGroups != null)
							{
								result.AddRange(subSubGroups);
							}
						}
					}
				}

				return result;
			}

			return null;
		}


		public List<int> GetGroupDescendantIDS(int groupID, HashSet<int> visitedGroups = null)
		{
			// An ID of -1 returns null. Otherwise the result lists every descendant ID and never
			// includes groupID itself, because groupID is marked visited first.
			if (groupID == -1) return null;
			visitedGroups = visitedGroups ?? new HashSet<int>();
			visitedGroups.Add(groupID);
			var result = new List<int>();

			using (var session = SessionProducer.Instance.OpenSession(_customerName))
			{
				var q = session.CreateQuery(@"select g.ID from Group g join g.ParentGroups pg
                                           where pg.ID = :groupid");
				q.SetInt32("groupid", groupID);
				// Filtering already visited groups to avoid infinite self referencing foreach.
				var subGroups = (q.List<int>() ?? new List<int>(0)).Where(d => !visitedGroups.Contains(d)).ToArray();
				result.AddRange(subGroups);
				// Siblings are filtered but not yet marked visited, so an ID can come back through
				// another path. With A→B, A→C and B→C, the list for A collects C from A and again
				// from B, and the final Distinct reduces it to B and C.
				foreach (var subGroup in subGroups)
				{
					var subSubGroups = GetGroupDescendantIDS(subGroup, visitedGroups) ?? new List<int>(0);
					result.AddRange(subSubGroups);
				}
			}

			return result.Distinct().ToList();
		}

		/// <summary>
		/// Retreives all total users in the group and its subgroups
		/// </summary>
		/// <returns></returns>
		public List<User> GetGroupTotalUsers(Group group, bool includeDisabled)
		{
			// Descendants are loaded with their users fetched. The group, each descendant and each
			// user count only when includeDisabled is true or their IsValid is '1'. A user found
			// in several groups is kept once, matched by ID, so the duplicate groups
			// GetGroupDescendants can return add no duplicate users.
			List<User> users = new List<User>();
			List<Group> descendants = GetGroupDescendants(group, true);

			if (descendants == null)
			{
				descendants = new List<Group>();
			}

			if (includeDisabled || group.IsValid == '1')
			{
				descendants.Add(group);
			}

			foreach (Group groupObj in descendants)
			{
				if (includeDisabled || groupObj.IsValid == '1')
				{
					IList<User> groupUsers = groupObj.Users;
					if (groupUsers != null)
					{
						foreach (User usr in groupUsers)
						{
							if (!includeDisabled && usr.IsValid != '1') continue;
							if (!users.Exists((u) => u.ID == usr.ID))
							{
								users.Add(usr);
							}
						}
					}
				}
			}

			return users;
		}

		/// <summary>
		/// Returns all outline level 0 groups
		/// </summary>
		/// <returns></returns>
		public IList<Group> GetGroupsLevel0()
		{
			IList<Group> result = new List<Group>();

			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				// Unlike GetGroupDirectDescendants(null, ...), this returns every direct child of
				// the all-groups group, with no validity, type or creation-source filter and no
				// ordering.
				result = session
					.CreateQuery(@"select g from Group g join g.ParentGroups pg
                                           where pg.ID = :parentGroupID")
					.SetParameter("parentGroupID", BravaTiaAllGroupsGroup.ID)
					.List<Group>();
			}

			return result;
		}

		/// <summary>
		/// Retreives a group by its name
		/// </summary>
		/// <param name="groupName"></param>
		/// <returns></returns>
		public Group GetByNameSource(string groupName, EntityCreationSource? source = null, bool initAllProxies = false, IList<MappingProxyType> initProxiesList = null)
		{
			Group result = null;

			// The OR of an exact and a case-insensitive equality matches any name equal to
			// groupName when case is ignored. A null source matches any creation source.
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				if (groupName.Length > MAX_GROUPS_IN_GROUPS_FILTER)
				{
					groupName = groupName.Substring(0, MAX_GROUPS_IN_GROUPS_FILTER - 1);
				}

				var ql = session.QueryOver<Group>();
				ql.Where(
					Restrictions.Or(
						Restrictions.Eq(Projections.Property<Group>(g => g.GroupName), groupName),
						Restrictions.Eq(Projections.Property<Group>(g => g.GroupName), groupName).IgnoreCase()
					)
				);

				if (source.HasValue)
				{
					ql.And(g => g.CreationSource == source);
				}

				// Returns null when nothing matches. NHibernate throws its non-unique result error
				// if more than one group matches, so two groups whose names differ only in case
				// make this call fail.
				result = ql.SingleOrDefault();
				// InitProxies ignores a null result and loads the requested collections before the
				// session closes.
				InitProxies(initAllProxies, initProxiesList, result);
			}

			return result;
		}

		/// <summary>
		/// Delete a group
		/// </summary>
		/// <param name="groupid">group ID</param>
		/// <param name="deleteDescendants">deletes all sub groups of the group as well</param>
		/// <param name="isHostGroup"></param>
		/// <returns></returns>
		public bool Delete(int groupid, bool deleteDescendants, bool isHostGroup)
		{
			// Returns true after the commit. After any exception it returns false and rolls the
			// transaction back if it is still active. With deleteDescendants, every ID from
			// GetGroupDescendantIDS is processed the same way as groupid.
			bool result = false;
			ITransaction trans = null;
			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					using (trans = session.BeginTransaction())
					{
						List<int> groupsIDToDelte = new List<int> {groupid};
						bool isBravaTiaEveryoneGroup = false;
						if (deleteDescendants)
						{
							groupsIDToDelte.AddRange(GetGroupDescendantIDS(groupid));

							// If any ID in the list is 0, the whole deletion is skipped, yet the
							// transaction commits and the method returns true. This check runs
							// only when descendants are included, so groupid 0 alone is still
							// processed.
							foreach (int id in groupsIDToDelte)
							{
								if (id == 0)
								{
									isBravaTiaEveryoneGroup = true;
									break;
								}
							}
						}

						if (!isBravaTiaEveryoneGroup)
						{
							LdapEntityRepository ldapRepository = new LdapEntityRepository(_customerName);

							int bravaTiaEveryoneGroupID = BravaTiaEveryoneGroup.ID.Value;

							// Delete from the groups relationship table
							string deleteRelationshipGroupsSQL = "Delete FROM " + Tables.JALDEREN_GROUPS_RELATIONS + " " +
								"Where PARENT_ID IN (:groups) " +
								"OR CHILD_ID IN (:groups) ";
							// Relation rows for every ID, whether the group is the parent or the
							// child, are removed in one statement before the per-group loop, so
							// links to surviving groups go too.
							var T = session.CreateSQLQuery(deleteRelationshipGroupsSQL);
							T.SetParameterList("groups", groupsIDToDelte);
							T.ExecuteUpdate();

							foreach (var groupID in groupsIDToDelte)
							{
								// Delete group from option file to delete                               
								var optionTablesToDelete = new[]
								{
									Tables.JALDEREN_OPTION_EXCLUDEALL, Tables.JALDEREN_OPTION_EXCLUDED,
									Tables.JALDEREN_OPTION_EXCLUDE_BORROW,
									Tables.JALDEREN_OPTION_INCLUDEALL, Tables.JALDEREN_OPTION_INCLUDED, Tables.JALDEREN_OPTION_INCLUDE_BORROW,
									Tables.JALDEREN_OPTION_MAX,
									Tables.JALDEREN_OPTION_RESERVED
								};
								// Each option table loses the rows for this ID under both the
								// users-group and computer-group entity types, whatever kind of
								// group it is.
								foreach (var tableName in optionTablesToDelete)
								{
									var query =
										session.CreateSQLQuery("DELETE FROM " + tableName + " WHERE ENTITY_TYPE in (:groupTypes) AND ENTITY_ID = :groupid ");
									query.SetParameterList("groupTypes", new List<int> { (int)BravaTiaObjectTypes.UsersGroup, (int)BravaTiaObjectTypes.ComputerGroup });
									query.SetInt32("groupid", groupID);
									int rowdeletedcount = query.ExecuteUpdate();
									_logger.DebugFormat("Delete host group. Table: {0} - number of records effected: {1}", tableName, rowdeletedcount);
								}

								// Delete group from the users table (as default group)
								string updateGroupDefaultGroup = "UPDATE " + Tables.JALDEREN_USERS + " SET DEFAULT_GROUP_ID = 0 WHERE DEFAULT_GROUP_ID = :groupid";
								// Users whose default group is this one are moved to group 0
								// rather than deleted.
								var s = session.CreateSQLQuery(updateGroupDefaultGroup);
								s.SetInt32("groupid", groupID);
								s.ExecuteUpdate();

								// Delete the users that are within the group (user groups and computer groups)
								string deleteGroupUsers = "DELETE FROM " + Tables.JALDEREN_GROUPS_USERS + " WHERE GROUP_ID = :groupid";
								var R = session.CreateSQLQuery(deleteGroupUsers);
								R.SetInt32("groupid", groupID);
								R.ExecuteUpdate();

								// Delete the hosts that are in the group (user groups and Computer groups)
								var R2 = session.CreateSQLQuery("Delete from " + Tables.JALDEREN_GROUPS_COMPUTERS + " where GROUP_ID = :groupid");
								R2.SetInt32("groupid", groupID);
								R2.ExecuteUpdate();

								// Delete group from the option file groups
								deleteGroupUsers = "DELETE FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE GROUP_ID = :groupid";
								var Q = session.CreateSQLQuery(deleteGroupUsers);
								Q.SetInt32("groupid", groupID);
								Q.ExecuteUpdate();

								// Delete group from the option file Host groups
								deleteGroupUsers = "DELETE FROM " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " WHERE HOSTGROUP_ID = :groupid";
								var QHost = session.CreateSQLQuery(deleteGroupUsers);
								QHost.SetInt32("groupid", groupID);
								QHost.ExecuteUpdate();

								// Delete group permissions
								DeleteGroupFromEntityToResource(groupID, session);
								// ACL links are removed through the same helpers
								// DuplicateGroupPermission uses: resource entries of the group
								// entity type, then role assignments.
								DeleteGroupWithRoles(groupID, session);

								// The entity is removed only if its flags match the request. A
								// group marked as both users and computers group keeps its row and
								// loses only the flag for the requested kind. A pure host group
								// with isHostGroup, or a pure users group without it, is deleted,
								// and any other combination is logged and kept.
								var groupToDelete = session.Get<Group>(groupID);
								if (groupToDelete != null)
								{
									if (groupToDelete.IsComputersGroup == '1' && groupToDelete.IsUsersGroup == '1')
									{
										_logger.DebugFormat("Since group {0} is also a UsersGroup\\HostGroup we will not delete it, just update that it is not a Computers\\Group any more", groupID);

										if (isHostGroup)
										{
											groupToDelete.IsComputersGroup = '0';
										}
										else
										{
											groupToDelete.IsUsersGroup = '0';
										}

										session.Update(groupToDelete);
									}

									else if (isHostGroup && groupToDelete.IsUsersGroup == '0')
									{
										// Parent links are cleared on the entity before it is
										// deleted; the relation rows were already removed by the
										// SQL above.
										groupToDelete.ParentGroups = null;
										session.Update(groupToDelete);
										session.Delete(groupToDelete);
									}
									else if (!isHostGroup && groupToDelete.IsComputersGroup == '0')
									{
										groupToDelete.ParentGroups = null;
										session.Update(groupToDelete);
										session.Delete(groupToDelete);
									}
									else
									{
										_logger.Error($"Group id {groupID} does not match delete request type ");
									}
								}
								else
								{
									_logger.Error($"Could not find group with id {groupID}");
								}

								// Runs for every ID in the list, whether or not the entity was
								// found or deleted.
								ldapRepository.DeleteDeletedBravaTiaEntity(session, groupID, BravaTiaObjectTypes.Group, true);
							}
						}

						trans.Commit();
						result = true;
						_logger.DebugFormat("Group {0} Deleted successfully ", groupid);
					}
				}
			}
			catch (Exception Ex)
			{
				_logger.Error(string.Format("Could not delete group id {0}", groupid), Ex);
				if (trans != null && trans.IsActive)
				{
					trans.Rollback();
				}
			}

			return result;
		}

		public IList<int> GetBravaTiaGroupsID()
		{
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				// Returns the IDs of all groups whose CreationSource is 'System', which includes
				// the two built-in groups looked up above.
				return session.CreateQuery(@"Select g.ID 
                                                                    From Group g
                                                                    Where g.CreationSource = 'System'")
					.List<int>();
			}
		}

		public IList<int> GetGroupsWithHistoryIDs()
		{
			// UNION removes duplicates within and across both tables, so each group ID with
			// license history or level rows appears once.
			String query = "Select Distinct GROUP_ID From " + Tables.JALDEREN_USED_LICENSES_HS + " " +
				"Union " +
				"Select Distinct GROUP_ID From " + Tables.JALDEREN_TMP_LEVELS;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				return session
					.CreateSQLQuery(query)
					.AddScalar("GROUP_ID", NHibernateUtil.Int32)
					.List<int>();
			}
		}

		public int SetGroupsWithHistoryIDs(string processName)
		{
			// If rows already exist for processName, their count is returned and nothing is
			// inserted, so repeated calls with the same name add no rows. Otherwise it inserts,
			// under processName, group IDs from license usage history, denials, temporary levels,
			// both option-file group tables and the two built-in groups found by name. It then
			// returns the result of Insert.
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 0, null))
			{
				var deleteFilterService = new DeleteFilterService(session, SessionProducer.Instance.GetDatabaseType());
				var countAlreadyExist = deleteFilterService.Count(processName);
				if (countAlreadyExist > 0)
				{
					return countAlreadyExist;
				}

				// Joined with "', '" so that the outer quotes below produce the list
				// ('BravaTia_Everyone', 'BravaTia Groups').
				string builtInGroupNames = string.Join("', '", new[] {BRAVATIA_EVERYONE_GROUP_NAME, BRAVATIA_ALL_GROUPS_GROUP_NAME});
				// Single quotes are doubled so the name can sit inside the quoted literal of the
				// raw selects below. The Append calls receive the unescaped name.
				string escapedProcessName = processName?.Replace("'", "''");
				return deleteFilterService
					.InsertFromOtherTables()
					.Append((LicenseInUseHS usage) => usage.LicenseGroup, processName)
					.Append((Denial denial) => denial.DenialUserGroup, processName)
					.Append((TmpLevels level) => level.GroupId, processName)
					.AppendProcessNameRecordIdSelect("Select Distinct '" + escapedProcessName + "', GROUP_ID " +
										  "From " + Tables.JALDEREN_OPTION_FILE_GROUP + " Where GROUP_ID is not null")
					.AppendProcessNameRecordIdSelect("Select Distinct '" + escapedProcessName + "', HOSTGROUP_ID From " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " " +
										  "Where HOSTGROUP_ID is not null")
					.AppendProcessNameRecordIdSelect("Select Distinct '" + escapedProcessName + "', ID " +
										  "from " + Tables.JALDEREN_GROUPS + " Where NAME In ('" + builtInGroupNames + "')")
					.Insert();

			}
		}

		public int CountGroupsToDelete(String processName, IList<EntityCreationSource> creationSources)
		{
			// Counts groups whose ID is not recorded for processName in the no-delete table. A
			// non-empty creationSources list adds a SOURCE filter, with each enum written as its
			// name; null or empty means all sources.
			int result = 0;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName, true, 0, null))
			{
				string query = "SELECT COUNT(1) FROM " + Tables.JALDEREN_GROUPS + " WHERE ";
				if (creationSources != null && creationSources.Count > 0)
				{
					query += " SOURCE IN(:creationSources) AND ";
				}

				query += " ID NOT IN(SELECT RECORD_ID FROM " + Tables.JALDEREN_TMP_NO_DELETE + " WHERE PROCESS_NAME = :process_name)";
				var CSG = session
					.CreateSQLQuery(query)
					.SetString("process_name", processName);
				// The parameter is bound only when the IN clause was appended above, under the
				// same condition.
				if (creationSources != null && creationSources.Count > 0)
				{
					CSG.SetParameterList("creationSources", creationSources.Select(c => c.ToString()));
				}

				result = Convert.ToInt32(CSG.UniqueResult());
			}

			return result;
		}

		public IList<int> GroupsToDelete(String processName, IList<EntityCreationSource> creationSources)
		{
			// Uses the same filter as CountGroupsToDelete but returns the IDs instead of a count,
			// so the two queries must change together to stay consistent.
			IList<int> result;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName, true, 0, null))
			{
				string query = "SELECT ID FROM " + Tables.JALDEREN_GROUPS + " WHERE ";
				if (creationSources != null && creationSources.Count > 0)
				{
					query += " SOURCE IN(:creationSources) AND ";
				}

				query += " ID NOT IN(SELECT RECORD_ID FROM " + Tables.JALDEREN_TMP_NO_DELETE + " WHERE PROCESS_NAME = :process_name)";
				var CSG = session
					.CreateSQLQuery(query)
					.SetString("process_name", processName);
				if (creationSources != null && creationSources.Count > 0)
				{
					CSG.SetParameterList("creationSources", creationSources.Select(c => c.ToString()));
				}

				result = CSG.List<int>();
			}

			return result;
		}

		/// <summary>
		/// Returns the role id's of a group
		/// </summary>
		/// <param name="groupID"></param>
		/// <param name="session"></param>
		/// <returns></returns>
		public IList<int> GetRoles(int groupID, ISession session)
		{
			// Uses the caller's session. Roles whose ENABLED column is '2' are skipped, unlike
			// GetGroupRolesIDs, which returns every assigned role.
			string _strCmdGetRoles = @"SELECT gr.ROLE_ID
                                        FROM " + Tables.JALDEREN_GROUPS + @" g
                                            INNER JOIN  " + Tables.ACL_GROUPS_TO_ROLES + @" gr ON g.ID = gr.GROUP_ID
                                            INNER JOIN  " + Tables.ACL_ROLES + @" r ON r.ID = gr.ROLE_ID
                                        WHERE g.ID = :groupid
                                          And r.ENABLED <> '2'";
			ISQLQuery GetGroupRoles = session.CreateSQLQuery(_strCmdGetRoles);
			GetGroupRoles.SetInt32("groupid", groupID);
			GetGroupRoles.AddScalar("ROLE_ID", NHibernateUtil.Int32);

			return GetGroupRoles.List<int>();
		}

		/// <summary>
		/// Adds both roles to multiple groups
		/// </summary>
		/// <param name="groups"></param>
		/// <param name="roles"></param>
		/// <returns></returns>
		public bool AddRolesAndGroups(List<int> groups, List<int> roles)
		{
			// Every group gets every role: 3 groups and 2 roles make 6 existence checks and at
			// most 6 inserts. All of them run in one transaction, so a failure on any pair commits
			// none, and the method returns false on any exception.
			bool result = false;

			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					using (ITransaction transaction = session.BeginTransaction())
					{
						foreach (int groupID in groups)
						{
							foreach (int roleID in roles)
							{
								ISQLQuery checkGroupHasRole =
									session.CreateSQLQuery("select count(*) from " + Tables.ACL_GROUPS_TO_ROLES + " where GROUP_ID = :groupid and ROLE_ID = :roleid");
								checkGroupHasRole.SetInt32("groupid", groupID);
								checkGroupHasRole.SetInt32("roleid", roleID);
								if (Convert.ToInt32(checkGroupHasRole.UniqueResult()) == 0)
								{
									// We don't want duplicate key
									ISQLQuery CmdAddGroupWithRole = session.CreateSQLQuery("insert into " + Tables.ACL_GROUPS_TO_ROLES + "(GROUP_ID, ROLE_ID) VALUES( :groupid , :roleid )");
									CmdAddGroupWithRole.SetInt32("groupid", groupID);
									CmdAddGroupWithRole.SetInt32("roleid", roleID);
									CmdAddGroupWithRole.ExecuteUpdate();
								}
							}
						}

						transaction.Commit();
						result = true;
					}
				}
			}
			catch (Exception Ex)
			{
				_logger.Error("Failed to commit transaction in AddRolesAndUsers function", Ex);
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Duplicate group permission. Delete all old permissions among the groups (resource and role) then duplicate.
		/// </summary>
		/// <param name="fromGroup"></param>
		/// <param name="toGroup"></param>
		/// <returns></returns>
		public bool DuplicateGroupPermission(int fromGroup, int toGroup)
		{
			// Everything runs in one transaction and the method returns false on failure. The
			// target's roles and resources are deleted before the source's are read, so when
			// fromGroup equals toGroup the group ends with none.
			bool result = false;

			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					using (ITransaction transaction = session.BeginTransaction())
					{
						DeleteGroupWithRoles(toGroup, session);
						DeleteGroupFromEntityToResource(toGroup, session);
						IList<int> rolesIDs = GetGroupRolesIDs(fromGroup, session);
						AddGroupWithRoles(toGroup, rolesIDs, session);


						// Resource rows are copied together with their IS_ALLOWED value, as
						// two-column rows.
						IList resourceIDs = GetGroupResourcesIds(fromGroup, session);
						AddGroupWithResources(toGroup, resourceIDs, session);

						transaction.Commit();
						result = true;
					}
				}
			}
			catch (Exception Ex)
			{
				result = false;
				_logger.Error("Failed to Duplicate User Permission", Ex);
			}

			return result;
		}

		private void DeleteGroupWithRoles(int groupID, ISession session)
		{
			// Runs on the caller's session and removes every role assignment of the group.
			var CmdDeleteGroup = session.CreateSQLQuery("delete from " + Tables.ACL_GROUPS_TO_ROLES + " where GROUP_ID = :id");
			CmdDeleteGroup.SetInt32("id", groupID);
			CmdDeleteGroup.ExecuteUpdate();
		}

		private void DeleteGroupFromEntityToResource(int groupID, ISession session)
		{
			// Only entries whose ENTITY_TYPE is the group ACL type are removed, so another kind of
			// entity with the same numeric ID is untouched.
			var CmdDeleteGroup = session.CreateSQLQuery("delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :id and ENTITY_TYPE = :entity_type_group");
			CmdDeleteGroup.SetInt32("id", groupID);
			CmdDeleteGroup.SetInt32("entity_type_group", (int)ACLEntityType.GROUP);
			CmdDeleteGroup.ExecuteUpdate();
		}

		private IList<int> GetGroupRolesIDs(int groupID, ISession session)
		{
			// Returns all assigned role IDs, without the ENABLED filter used by GetRoles.
			var CmdGetUserRoles = session.CreateSQLQuery("select a.ROLE_ID from " + Tables.ACL_GROUPS_TO_ROLES + " a where a.GROUP_ID = :id ");
			CmdGetUserRoles.AddScalar("ROLE_ID", NHibernateUtil.Int32);
			CmdGetUserRoles.SetInt32("id", groupID);
			return CmdGetUserRoles.List<int>();
		}

		private void AddGroupWithRoles(int groupID, IList<int> roles, ISession session)
		{
			// Inserts without an existence check. DuplicateGroupPermission therefore deletes the
			// target's assignments before calling it.
			foreach (int role in roles)
			{
				var CmdAddUserWithRole = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_GROUPS_TO_ROLES + " (GROUP_ID, ROLE_ID) VALUES ( :id , :role )");
				CmdAddUserWithRole.SetInt32("id", groupID);
				CmdAddUserWithRole.SetInt32("role", role);
				CmdAddUserWithRole.ExecuteUpdate();
			}
		}

		private IList GetGroupResourcesIds(int groupID, ISession session)
		{
			// Returns untyped rows of object[] {RESOURCE_ID, IS_ALLOWED} for entity type '2', the
			// shape AddGroupWithResources reads.
			var CMDGetResourcesIds = session.CreateSQLQuery("select a.RESOURCE_ID , a.IS_ALLOWED from " + Tables.ACL_ENTITIES_TO_RESOURCES + " a where a.ENTITY_ID = :entity and a.ENTITY_TYPE = '2' ");
			CMDGetResourcesIds.SetInt32("entity", groupID);
			return CMDGetResourcesIds.List();
		}

		private void AddGroupWithResources(int groupID, IList resources, ISession session)
		{
			// Each row's values are converted through their string form. The resource ID is
			// trimmed and parsed as an int, and IS_ALLOWED is trimmed and parsed as an
			// ACLPermissionType, by member name or number.
			foreach (object[] resource in resources)
			{
				var CmdAddUserWithResource = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + @" (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) 
                                                                        VALUES ( :entity , :res , '2' , :isAllowed)");
				CmdAddUserWithResource.SetInt32("entity", groupID);
				CmdAddUserWithResource.SetInt32("res", int.Parse(resource[0].ToString().Trim()));
				CmdAddUserWithResource.SetEnum("isAllowed", (ACLPermissionType)Enum.Parse(typeof(ACLPermissionType), resource[1].ToString().Trim()));
				CmdAddUserWithResource.ExecuteUpdate();
			}
		}

		public IList<Group> GetRoleGroups(int roleID)
		{
			// Returns null, not an empty list, when the role has no groups. Otherwise a second
			// query loads the groups by the IDs from the first.
			IList<Group> result = null;
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				ISQLQuery query = session.CreateSQLQuery("select GROUP_ID from " + Tables.ACL_GROUPS_TO_ROLES + " where ROLE_ID = :roleid");
				query.SetInt32("roleid", roleID);
				IList groups = query.List();
				if (groups != null && groups.Count > 0)
				{
					IQuery GetGroups = session.CreateQuery("from Group g where g.ID in (:IDs)");
					GetGroups.SetParameterList("IDs", groups);
					result = GetGroups.List<Group>();
				}
			}

			return result;
		}

		public bool DeleteGroupsFromRole(int roleID, List<int> groups)
		{
			// Removes the listed groups from the role in one statement and one transaction; listed
			// groups not assigned to the role are ignored. Returns false on any exception.
			bool result = false;
			try
			{
				using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
				{
					using (ITransaction transaction = session.BeginTransaction())
					{
						ISQLQuery CMDDeleteUsersFromRole = session.CreateSQLQuery("Delete from " + Tables.ACL_GROUPS_TO_ROLES + " where ROLE_ID = :roleid and GROUP_ID in (:groupsIDs) ");
						int[] groupIDs = new int[groups.Count];
						int i = 0;
						foreach (int u in groups)
						{
							groupIDs[i] = u;
							i++;
						}

						CMDDeleteUsersFromRole.SetInt32("roleid", roleID);
						CMDDeleteUsersFromRole.SetParameterList("groupsIDs", groupIDs);
						CMDDeleteUsersFromRole.ExecuteUpdate();

						transaction.Commit();
						result = true;
					}
				}
			}
			catch (Exception Ex)
			{
				result = false;
				_logger.Error("Failed to delete groups from role", Ex);
			}

			return result;
		}

		/// <summary>
		/// Get all groups from DB to be displayed in the groups page
		/// </summary>
		/// <param name="pagingData">Represents the local page variables (Page number and record count to display)</param>
		/// <param name="showDisabled">if true, results include disabled groups</param>
		/// <param name="showBravaTiaEveryone">if true, result include BravaTiaEveryone built-in group</param>
		/// <param name="isExport">Used to determine whether all groups or a certain page needs to be fetch</param>
		/// <returns></returns>
		internal IList<GroupVO> GetGroupsList(PagingData pagingData, bool showDisabled, bool showBravaTiaEveryone, bool isExport, out int total)
		{
			List<GroupVO> result = new List<GroupVO>();
			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				Group groupAlias = null;

				// All conditions are joined by AND: users groups only, an optional
				// case-insensitive substring match on the search text, valid groups only unless
				// showDisabled is set, and the System creation-source rule below.
				var ql = session.QueryOver(() => groupAlias);
				// Step 1: users group only
				ql.Where(() => groupAlias.IsUsersGroup == '1');
				// Step 2: name contains searchString
				if (pagingData != null && !pagingData.Search.IsNullOrEmpty())
				{
					ql.Where(() => groupAlias.GroupName.IsInsensitiveLike(pagingData.Search, MatchMode.Anywhere));
				}
                if (!showDisabled)
                {
                    ql.Where(() => groupAlias.IsValid == '1');
                }
                // With showBravaTiaEveryone set, System groups are still excluded except the
                // everyone group, which is matched by its cached ID.
                if (!showBravaTiaEveryone)
				{
					// step 3: group is not bravaTiaEveryone
					ql.Where(() => groupAlias.CreationSource != EntityCreationSource.System);
				}
				else
				{
					// step 4: or group is bravaTiaEveryone
					ql.Where(() => groupAlias.CreationSource != EntityCreationSource.System || groupAlias.ID == BravaTiaEveryoneGroup.ID);
				}
				ql.OrderBy(() => groupAlias.GroupName).Asc();
				IList<Group> groups = null;

				// The total is counted before paging, so it covers all matching groups while the
				// list holds only one page.
				total = ql.RowCount();
				if (!isExport)
				{
					// Without paging data, or with start and size both 0, the first 100 groups are
					// returned. Otherwise Skip and Take pick the page: start 40 and size 20 gives
					// groups 41 to 60. Export ignores paging.
					if (pagingData == null || (pagingData.StartRecord == 0 && pagingData.NumOfRecord == 0))
					{
						groups = ql.Take(MAX_GROUPS_IN_GROUPS_FILTER).List();
					}
					else
					{
						groups = ql.Skip(pagingData.StartRecord).Take(pagingData.NumOfRecord).List();
					}
				}
				else
				{
					groups = ql.List();
				}

				// Entities are copied to GroupVO objects while the session is still open.
				result = groups.Select(g => GroupVO.CopyFrom(g)).ToList();
			}

			return result;
		}

		internal Group GetByOriginalName(string originalName, string groupName, bool initAllProxies, IList<MappingProxyType> initProxiesList)
		{
			// Finds candidates whose OriginalName or GroupName equals originalName, and returns a
			// single candidate as is. Among several, the one named groupName wins, then the one
			// named originalName; SingleOrDefault throws if two candidates share the winning name.
			// No match returns null.
			Group result = null;

			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
			{
				// The transaction only wraps the read and is never committed; it ends when
				// disposed.
				using (session.BeginTransaction())
				{
					// Each name is cut to 99 characters when longer than 100, the same rule as
					// GetByNameSource. groupName is used only in the tie-break below.
					if (originalName.Length > MAX_GROUPS_IN_GROUPS_FILTER)
					{
						originalName = originalName.Substring(0, MAX_GROUPS_IN_GROUPS_FILTER - 1);
					}

					if (groupName.Length > MAX_GROUPS_IN_GROUPS_FILTER)
					{
						groupName = groupName.Substring(0, MAX_GROUPS_IN_GROUPS_FILTER - 1);
					}

					var ql = session.QueryOver<Group>();
					ql.Where(g => g.OriginalName == originalName || g.GroupName == originalName);

					var groups = ql.List();
					if (groups.Count == 1)
					{
						result = groups[0];
					}
					else if (groups.Count > 1)
					{
						result = groups.Where(g => g.GroupName.Equals(groupName)).SingleOrDefault();
						if (result == null)
						{
							result = groups.Where(g => g.GroupName.Equals(originalName)).SingleOrDefault();
						}
					}

					InitProxies(initAllProxies, initProxiesList, result);

				}
			}

			return result;
		}

		private void InitProxies(bool initAllProxies, IList<MappingProxyType> initProxiesList, Group result)
		{
			// A null result does nothing. Each collection is loaded when initAllProxies is true or
			// the list names it, and the session that loaded result must still be open.
			if (result != null)
			{
				if (initAllProxies || (initProxiesList != null && initProxiesList.Count > 0))
				{
					if (initAllProxies || initProxiesList.Contains(MappingProxyType.ParentGroups))
					{
						NHibernateUtil.Initialize(result.ParentGroups);
					}

					if (initAllProxies || initProxiesList.Contains(MappingProxyType.Users))
					{
						NHibernateUtil.Initialize(result.Users);
					}

					if (initAllProxies || initProxiesList.Contains(MappingProxyType.Projects))
					{
						NHibernateUtil.Initialize(result.Projects);
					}

					if (initAllProxies || initProxiesList.Contains(MappingProxyType.Computers))
					{
						NHibernateUtil.Initialize(result.Computers);
					}
				}
			}
		}

		public int GroupUsersCount(ISession session, int groupID)
		{
			// Counts membership rows in the group-users table on the caller's session without
			// loading any entity.
			var query =
				session.CreateSQLQuery("select count(1) from " + Tables.JALDEREN_GROUPS_USERS + " where GROUP_ID = :groupid");
			query.SetInt32("groupid", groupID);
			// The count is converted, so any numeric type the provider returns is accepted.
			return Convert.ToInt32(query.UniqueResult());
		}

		public int GroupHostsCount(ISession session, int groupID)
		{
			// Same as GroupUsersCount, but for the group-computers table.
			var query =
				session.CreateSQLQuery("select count(1) from " + Tables.JALDEREN_GROUPS_COMPUTERS + " where GROUP_ID = :groupid");
			query.SetInt32("groupid", groupID);
			return Convert.ToInt32(query.UniqueResult());
		}
	}
}
