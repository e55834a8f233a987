/*
 * Represents a stored user account and keeps its group and project defaults consistent before it
 * is saved or updated through an NHibernate session. Add fills in missing defaults and adds the
 * user to the BravaTia_Everyone group before saving. Update does the same, then compares the old
 * and new group lists to unlink sync relations and mark group option files dirty. On a full update
 * it also passes an enable/disable change on to LDAP entities. ProjectsByGroups loads the projects
 * reached through the user's groups and one level of parent groups, and caches the result on the
 * instance. HasUsage looks for license-usage and denial records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;

using log4net;

using NHibernate;
using NHibernate.Criterion;

using BravaTia.LicenseManager;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO;

using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// User entity mapped through NHibernate; members are virtual, and collections such as Groups
    /// and Projects may be lazy proxies that must be initialized before use.
    /// </summary>
    [DebuggerDisplay("{UserName}")]
    public class User : UserDetails
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(User));

        protected int? _id;
        protected char? _isValid;
        protected Group _defaultGroup;
        protected Project _defaultProject;
        protected IList<Group> _groups;
        protected EntityCreationSource _entityCreationSource;
        protected IList<Role> _roles;
        /// <summary>
        /// Cache filled by the first ProjectsByGroups call and returned as-is afterwards; nothing
        /// in this class clears it.
        /// </summary>
        protected IList<Tuple<Project, Group>> _projectsByGroups;

        #region Construction

        /// <summary>
        /// Starts the user as valid, unblocked, with no login failures and a fresh password date.
        /// It sets a placeholder default group with ID 0 rather than leaving DefaultGroup null.
        /// </summary>
        public User()
        {
            _isValid = '1';

            _defaultGroup = new Group();
            _defaultGroup.ID = 0;

            LastPwdUpdate = DateTime.Now;
            MustChangePWD = '0';
            IsBlocked = '0';
            LoginFailuresCount = 0;
        }

        /// <summary>
        /// Same defaults as the parameterless constructor, and also records where the entity came
        /// from. Only this constructor sets CreationSource.
        /// </summary>
        public User(string userName, EntityCreationSource source)
            : base(userName)
        {
            _isValid = '1';
            _defaultGroup = new Group();
            _defaultGroup.ID = 0;
            _entityCreationSource = source;
            LastPwdUpdate = DateTime.Now;
            MustChangePWD = '0';
            IsBlocked = '0';
            LoginFailuresCount = 0;
        }

        /// <summary>
        /// Unlike the first two constructors, this one leaves DefaultGroup null, so
        /// CheckUserDefaults will treat the user as having no default group.
        /// </summary>
        public User(int id, string userName)
            : base(userName)
        {
            _id = id;
            _isValid = '1';
            LastPwdUpdate = DateTime.Now;
            MustChangePWD = '0';
            IsBlocked = '0';
            LoginFailuresCount = 0;
        }

        /// <summary>
        /// Assigns the name fields directly, so the setters' truncation is not applied here. Only
        /// this constructor accepts a validity flag from the caller; the others use '1'.
        /// </summary>
        public User(int id, string userName, string firstName, string lastName, char isValid)
            : base(userName)
        {
            _firstName = firstName;
            _lastName = lastName;
            _id = id;
            _isValid = isValid;
            LastPwdUpdate = DateTime.Now;
            MustChangePWD = '0';
            IsBlocked = '0';
            LoginFailuresCount = 0;
        }

        #endregion

        #region Public Properties

        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string UserName
        {
            get { return _userName; }
            // Trims surrounding whitespace, so " bob " is stored as "bob", and null stays null.
            // Equals compares against this trimmed value.
            set { _userName = (value != null) ? value.Trim() : null; }
        }

        public virtual string FirstName
        {
            get { return _firstName; }
            // Each profile setter passes its value through StringExtensions.Truncate with a
            // per-field limit: 50 for the name and phone fields, 100 for the display name, and 250
            // for the rest.
            set { _firstName = StringExtensions.Truncate(value, 50); }
        }

        public virtual string LastName
        {
            get { return _lastName; }
            set { _lastName = StringExtensions.Truncate(value, 50); }
        }

        public virtual string DisplayName
        {
            get { return _displayName; }
            set { _displayName = StringExtensions.Truncate(value, 100); }
        }

        public virtual string Title
        {
            get { return _title; }
            set { _title = StringExtensions.Truncate(value, 250); }
        }

        public virtual string Department
        {
            get { return _department; }
            set { _department = StringExtensions.Truncate(value, 250); }
        }

        public virtual string PhoneNumber
        {
            get { return _phoneNumber; }
            set { _phoneNumber = StringExtensions.Truncate(value, 50); }
        }

        [StringLength(250)]
        public virtual string Description
        {
            get { return _description; }
            set { _description = StringExtensions.Truncate(value, 250); }
        }

        public virtual string Office
        {
            get { return _office; }
            set { _office = StringExtensions.Truncate(value, 250); }
        }

        public virtual string Email
        {
            get { return _email; }
            set { _email = StringExtensions.Truncate(value, 250); }
        }

        public virtual char? IsValid
        {
            get { return _isValid; }
            set
            {
                // Compares through int? so that null and each character are told apart. Any real
                // change sets the inherited _enabledChanged flag, which Update reads to decide
                // whether LDAP entities need the new state.
                if ((int?)_isValid != (int?)value)
                {
                    _enabledChanged = true;
                }

                _isValid = value;
            }
        }

        public virtual string Password { get; set; }

        public virtual DateTime LastPwdUpdate { get; set; }

        public virtual int LoginFailuresCount { get; set; }

        public virtual DateTime? TemporaryBlockedTime { get; set; }

        public virtual char IsBlocked { get; set; }

        public virtual char MustChangePWD { get; set; }

        public virtual Group DefaultGroup
        {
            get { return _defaultGroup; }
            set { _defaultGroup = value; }
        }

        public virtual IList<Group> Groups
        {
            get { return _groups; }
            set { _groups = value; }
        }

        public virtual Project DefaultProject
        {
            get { return _defaultProject; }
            set { _defaultProject = value; }
        }

        public virtual IList<Project> Projects { get; set; }

        /// <summary>
        /// On the first call, opens a session for customerName and reloads each group by ID; groups
        /// that no longer exist are skipped. Each project of a group is paired with that group.
        /// Parent-group projects are added only when no pair with that project ID exists yet. Later
        /// calls return the cached list whatever customerName is passed.
        /// </summary>
        public virtual IList<Tuple<Project, Group>> ProjectsByGroups(string customerName)
        {
            if (_projectsByGroups != null)
                return _projectsByGroups;

            var projects = new List<Tuple<Project, Group>>();

            if (_groups != null)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(customerName))
                {
                    foreach (var group in _groups)
                    {
                        var dbGroup = session.Get<Group>(group.ID);
                        if (dbGroup == null)
                        {
                            continue;
                        }
                        // Forces the lazy Projects collection to load while the session is still
                        // open; it is read after the using block ends.
                        NHibernateUtil.Initialize(dbGroup.Projects);
                        if (!dbGroup.Projects.IsNullOrEmpty())
                        {
                            dbGroup.Projects.ToList().ForEach(p => projects.Add(Tuple.Create(p, dbGroup)));
                        }

                        // Get the parents projects
                        if (dbGroup.ParentGroups.IsNullOrEmpty())
                        {
                            continue;
                        }
                        foreach (var g in dbGroup.ParentGroups)
                        {
                            var dbParentGroup = session.Get<Group>(g.ID);
                            if (dbParentGroup == null)
                            {
                                continue;
                            }

                            NHibernateUtil.Initialize(dbParentGroup.Projects);
                            if (dbParentGroup.Projects.IsNullOrEmpty())
                                continue;
                            // Only one level of parents is walked. Example: group A holds P1 and
                            // P2, and its parent B holds P2 and P3. The result is (P1,A), (P2,A),
                            // (P3,B), so each project keeps the nearest group that grants it.
                            dbParentGroup.Projects.Where(pgp => !projects.Any(prj => prj.Item1.ID == pgp.ID)).ToList().ForEach(p => projects.Add(Tuple.Create(p, dbParentGroup)));
                        }
                    }
                }
            }
            // Projects of two direct groups are added without checks, so duplicates by project ID
            // are dropped here; the first pair in insertion order survives.
            _projectsByGroups = projects.Distinct(new LambdaComparer<Tuple<Project, Group>>((a, b) => a.Item1.ID == b.Item1.ID)).ToList();
            return _projectsByGroups;
        }

        public virtual IList<Role> Roles
        {
            get { return _roles; }
            set { _roles = value; }
        }

        public virtual IList<LicenseInUseHS> UsedLicensesHs { get; set; }

        public virtual EntityCreationSource CreationSource
        {
            get { return _entityCreationSource; }
            set { _entityCreationSource = value; }
        }

        public virtual IList<Project> GetSortedProjects()
        {
            return Projects.OrderBy(p => p.ProjectName).ToList();
        }
        public virtual IList<Project> GetActiveProjects()
        {
            // Keeps projects whose IsValid flag is '1', the same validity convention this class
            // uses for users.
            return Projects.Where(p => p.IsValid == '1').ToList();
        }
        #endregion

        #region Object overrides

        public override string ToString()
        {
            return String.Format("ID: {0} Username: {1} First name: {2} Last name: {3}", ID, UserName, FirstName, LastName);
        }

        #endregion

        /// <summary>
        /// Clears only the descriptive profile fields; UserName, Email, the password and the group
        /// links are left unchanged.
        /// </summary>
        public virtual void CleanFields()
        {
            Department = String.Empty;
            Description = String.Empty;
            DisplayName = String.Empty;
            FirstName = String.Empty;
            LastName = String.Empty;
            Office = String.Empty;
            PhoneNumber = String.Empty;
            Title = String.Empty;
        }

        /// <summary>
        /// Compares profile fields and the validity flag as stored, with IsValid compared
        /// numerically. When compareGroups is set, it also compares the default group by ID (only
        /// when both sides have one) and the extra groups by ID.
        /// </summary>
        public virtual bool Equals(User anotherUser, bool compareGroups)
        {
            if (anotherUser.Department != _department) return false;
            if (anotherUser.Description != _description) return false;
            if (anotherUser.DisplayName != _displayName) return false;
            if (anotherUser.Email != _email) return false;
            if (anotherUser.FirstName != _firstName) return false;
            if ((int?)anotherUser.IsValid != (int?)_isValid) return false;
            if (anotherUser.LastName != _lastName) return false;
            if (anotherUser.Office != _office) return false;
            if (anotherUser.PhoneNumber != _phoneNumber) return false;
            if (anotherUser.Title != _title) return false;
            if (anotherUser.UserName != _userName) return false;

            if (compareGroups)
            {
                // Compare default group
                if (anotherUser.DefaultGroup != null && _defaultGroup != null)
                {
                    if (anotherUser.DefaultGroup.ID != _defaultGroup.ID) return false;
                }

                // Compare additional groups
                if (((anotherUser.Groups == null || anotherUser.Groups.Count == 0)
                    && (_groups != null && _groups.Count > 0))
                    || ((_groups == null || _groups.Count == 0)
                    && (anotherUser.Groups != null && anotherUser.Groups.Count > 0)))
                {
                    return false;
                }

                // Check the actual list
                if (anotherUser.Groups != null && _groups != null)
                {
                    // Same count, and every group ID of this user found in the other list. Order
                    // does not matter: [1,2] matches [2,1].
                    if (anotherUser.Groups.Count != _groups.Count) return false;
                    foreach (Group g in _groups)
                    {
                        Boolean groupExistsInDb = false;
                        foreach (Group dbGroup in anotherUser.Groups)
                        {
                            if (dbGroup.ID == g.ID)
                            {
                                groupExistsInDb = true;
                                break;
                            }
                        }
                        if (!groupExistsInDb)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        #region Db calls

        /// <summary>
        /// With checkDefaults, defaults are resolved before the Everyone group is appended, so the
        /// default-group choice sees only the groups the caller supplied. Save writes the user in
        /// the caller's session; committing is the caller's job.
        /// </summary>
        protected internal virtual void Add(ISession session, bool checkDefaults = true)
        {
            if (checkDefaults)
            {
                CheckUserDefaults();
                AddToEveryOneGroup();
            }

            session.Save(this);
        }

        /// <summary>
        /// Runs the session-based Add in its own session and transaction. On failure it logs the
        /// message and rethrows, leaving the transaction uncommitted when it is disposed.
        /// </summary>
        protected internal virtual void Add(string customerName, bool checkDefaults = true)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
                try
                {
                    Add(session, checkDefaults);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    throw;
                }
            }
        }

        private void AddToEveryOneGroup()
        {
            if (Groups == null)
            {
                Groups = new List<Group>();
            }

            // Groups may be a lazy NHibernate collection, and loading it first avoids adding to an
            // unloaded proxy.
            if (!NHibernateUtil.IsInitialized(Groups))
            {
                NHibernateUtil.Initialize(Groups);
            }

            // The match is by name, so any group called BravaTia_Everyone already in the list
            // counts as membership.
            if (Groups.Where(g => g.GroupName == "BravaTia_Everyone").Count() == 0)
            {
                Groups.Add(GroupRepository.BravaTiaEveryoneGroup);
            }
        }

        /// <summary>
        /// oldGroups is the group list as it was before the change. Without it, no group is treated
        /// as removed or changed, so no sync unlinking and no option-file marking happen. ID must
        /// have a value whenever groups were removed or fullUpdate applies with a pending enable
        /// change.
        /// </summary>
        protected internal virtual void Update(ISession session, bool fullUpdate = false, IList<Group> oldGroups = null, bool setDefaultGroupIfCan = true)
        {
            try
            {
                _logger.DebugFormat("Update user [{0}]", UserName);

                // Runs before the Everyone group is appended, so CheckUserDefaults sees only the
                // caller's groups. The group diff below also ignores the Everyone group when it is
                // added here.
                CheckUserDefaults(setDefaultGroupIfCan);

                IList<Int32> removedGroups = new List<Int32>();
                if (oldGroups != null)
                {
                    // Groups present before but missing now are removed. Their LastModified is
                    // stamped in UTC so the group records show the change.
                    foreach (Group oldGroup in oldGroups)
                    {
                        Boolean groupExistsInDb = Groups != null && Groups.Any(g => g.ID == oldGroup.ID);
                        if (!groupExistsInDb)
                        {
                            oldGroup.LastModified = DateTime.UtcNow;
                            removedGroups.Add((Int32)oldGroup.ID);
                        }
                    }
                }

                // Removed IDs plus newly added IDs. Example: old {1,2} and new {2,3} give removed
                // [1], added [3], merged [1,3]. Each merged group gets its option file marked
                // dirty.
                var mergedGroupsList = removedGroups.OrEmpty().ToList();
                if (oldGroups != null && Groups != null)
                {
                    var changedGroups = Groups.Except(oldGroups, new LambdaComparer<Group>((x, y) => x.ID == y.ID)).Select(g => (int)g.ID).ToList();
                    mergedGroupsList.AddRange(changedGroups);
                }

                AddToEveryOneGroup();

                session.Update(this);

                // The customer is taken from the session itself, so the helper repositories work
                // on the same customer database as the caller.
                var customerName = SessionProducer.CustomerOfSession(session);

                // Update groups modification
                if (removedGroups.Count > 0)
                {
                    SyncManager.Instance().UnlinkUserSyncEntFromRelation(session, ID.Value, removedGroups);
                }
                if (mergedGroupsList.Count > 0)
                {
                    var optFiles = new OptionFileRepository(customerName);
                    foreach (int groupId in mergedGroupsList)
                    {
                        optFiles.MakeGroupOptionFileDirty(groupId, session);
                    }
                }

                // The enable/disable state is passed to LDAP entities only on a full update and
                // only after IsValid actually changed value.
                if (_enabledChanged && fullUpdate)
                {
                    var ldapRepository = new LdapEntityRepository(customerName);
                    ldapRepository.UpdateDisableBravaTiaEntities(session, ID.Value, IsValid.Value);
                }
            }
            catch (Exception ex)
            {
                // Logs with the user name and rethrows, so the caller's transaction can decide
                // whether to roll back.
                _logger.Error(String.Format("Failed to update user {0} . ", UserName), ex);
                throw;
            }
        }

        /// <summary>
        /// The group part runs only when Groups is loaded, non-empty and setDefaultGroupIfCan is
        /// true. A default group the user no longer belongs to is cleared. When the default is
        /// missing or is the Everyone group, it is replaced only if exactly one non-Everyone group
        /// exists.
        /// </summary>
        private void CheckUserDefaults(bool setDefaultGroupIfCan = true)
        {
            if (NHibernateUtil.IsInitialized(Groups) && !Groups.IsNullOrEmpty() && setDefaultGroupIfCan)
            {
                _logger.DebugFormat("CheckUserDefaults for user:{0}, groups initialized", UserName);
                if (DefaultGroup?.ID != null && !Groups.Any(g => g.ID == DefaultGroup.ID))
                {
                    DefaultGroup = null;
                }

                if (DefaultGroup?.ID == null || DefaultGroup.ID == GroupRepository.BravaTiaEveryoneGroup.ID || DefaultGroup.GroupName == "BravaTia_Everyone")
                {
                    Group groupToBeDefault = null;
                    var noMoreGroups = false;
                    // Example: groups {Everyone, Sales} give Sales as the default. Groups
                    // {Everyone, Sales, Dev} stop at Dev with noMoreGroups false, so no single
                    // choice is made.
                    foreach (var group in Groups)
                    {
                        if (group.GroupName != "BravaTia_Everyone")
                        {
                            if (groupToBeDefault == null)
                            {
                                noMoreGroups = true;
                                groupToBeDefault = group;
                            }
                            else
                            {
                                noMoreGroups = false;
                                break;
                            }
                        }
                    }

                    if (groupToBeDefault != null && noMoreGroups)
                    {
                        DefaultGroup = groupToBeDefault;
                    }
                    else if (DefaultGroup?.ID == null)
                    {
                        DefaultGroup = GroupRepository.BravaTiaEveryoneGroup;
                    }
                }
            }

            if (NHibernateUtil.IsInitialized(Projects))
            {
                // The default project is dropped only when it is reachable neither directly, nor
                // through any of the user's groups, nor through any parent of those groups.
                if (DefaultProject?.ID != null && (Projects.IsNullOrEmpty() || !Projects.Any(p => p.ID == DefaultProject.ID)) &&
                    (Groups.IsNullOrEmpty() || !Groups.Any(g => !g.Projects.IsNullOrEmpty() && g.Projects.Any(gp => gp.ID == DefaultProject.ID)))
                    &&
                    (Groups.IsNullOrEmpty() || !Groups.Any(g => !g.ParentGroups.IsNullOrEmpty() && g.ParentGroups.Any(pg => !pg.Projects.IsNullOrEmpty() && pg.Projects.Any(gp => gp.ID == DefaultProject.ID)))))
                {
                    DefaultProject = null;
                }

                var projectSelected = false;
                // check the default projectd
                if (DefaultProject?.ID == null)
                {

                    // Picks a new default in order: the only direct project if there is exactly
                    // one, then the first group's default project, then the first parent group's
                    // default project, walking groups in list order.
                    if (Projects != null && Projects.Count == 1)
                    {
                        DefaultProject = Projects[0];
                        projectSelected = true;
                    }
                    if (!projectSelected && !Groups.IsNullOrEmpty())
                    {
                        foreach (var group in Groups)
                        {
                            if (group.DefaultProject?.ID != null)
                            {
                                DefaultProject = group.DefaultProject;
                                projectSelected = true;
                                break;
                            }
                        }

                        if (!projectSelected)
                        {
                            foreach (var group in Groups)
                            {
                                if (!group.ParentGroups.IsNullOrEmpty())
                                {
                                    foreach (var parentGroup in group.ParentGroups)
                                    {
                                        if (parentGroup.DefaultProject?.ID != null)
                                        {
                                            DefaultProject = parentGroup.DefaultProject;
                                            projectSelected = true;
                                            break;
                                        }
                                    }
                                }
                                if (projectSelected)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts from true, so any failure in the queries is logged and reported as usage. Each
        /// query takes at most one ID. SingleOrDefault gives 0 when no row matches, so any non-zero
        /// ID means license usage or a denial exists for this user.
        /// </summary>
        public virtual bool HasUsage(ISession currentSession)
        {
            var hasUsage = true;
            try
            {

                var usedLicenseId = currentSession.QueryOver<LicenseInUseHS>()
                    .Where(liuh => liuh.LicenseUser.ID == ID)
                    .Select(Projections.Property<LicenseInUseHS>(usage => usage.ID))
                    .Take(1).SingleOrDefault<int>();
                var deniedUserId = currentSession.QueryOver<Denial>()
                    .Where(den => ((User)den.DenialUser).ID == ID)
                    .Select(Projections.Property<Denial>(den => den.DenialID))
                    .Take(1).SingleOrDefault<int>();

                hasUsage = (usedLicenseId != 0 || deniedUserId != 0);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Failed to check if user {0} has usage. ", UserName), ex);
            }

            return hasUsage;
        }

        /// <summary>
        /// Builds the lightweight header form of this user by handing the whole entity to
        /// UserHeader.FromUser.
        /// </summary>
        public virtual UserHeader ToUserHeader()
        {
            return UserHeader.FromUser(this);
        }
        #endregion Db calls
    }
}
