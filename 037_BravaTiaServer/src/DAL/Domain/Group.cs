/*
 * Holds one group of users and computers, with its parent groups, projects and default project.
 * Its flags are chars that use '1' and '0'. Both constructors stamp LastModified with the current
 * UTC time and clear the user and computer flags. The name setters pass every value through
 * Truncate with a limit of 100. HasUsage asks the given NHibernate session whether any
 * license-usage history row points at this group's ID, and answers true when that query fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;
using NHibernate;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{GroupName}: {ID}")]
    public class Group
    {
        protected int? _id;
        protected string _groupName;
        protected string _originalName;
        protected IList<Group> _parentGroups;
        protected char _isValid;
        protected char _isUsersGroup;
        protected char _isComputersGroup;
        protected EntityCreationSource _entityCreationSource;
        /// <summary>
        /// _users and _computers start as empty lists, so a new group can be filled at once;
        /// _parentGroups and Projects start null.
        /// </summary>
        protected IList<User> _users = new List<User>();
        protected IList<Computer> _computers = new List<Computer>();
        protected DateTime? _lastModified;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Group));
        
        /// <summary>
        /// Default for a new group: no ID yet, marked valid, and neither a users group nor a
        /// computers group.
        /// </summary>
        public Group()
        {
            _isValid = '1';
            _isUsersGroup = '0';
            _isComputersGroup = '0';
            _lastModified = DateTime.UtcNow;
        }

        /// <summary>
        /// Builds a group that carries only a known ID; Group(5) gives ID 5, no name and empty
        /// member lists.
        /// </summary>
        public Group(int id)
        {
            _id = id;
            _isUsersGroup = '0';
            _isComputersGroup = '0';
            _lastModified = DateTime.UtcNow;
        }



        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string GroupName
        {
            get { return _groupName; }
            set { _groupName = value.Truncate(100); }
        }

        public virtual string OriginalName
        {
            get { return _originalName; }
            set { _originalName = value.Truncate(100); }
        }

        public virtual IList<Group> ParentGroups
        {
            get { return _parentGroups; }
            set { _parentGroups = value; }
        }

        public virtual IList<User> Users
        {
            get { return _users; }
            set { _users = value; }
        }

        public virtual IList<Computer> Computers
        {
            get { return _computers; }
            set { _computers = value; }
        }

        public virtual EntityCreationSource CreationSource
        {
            get { return _entityCreationSource; }
            set { _entityCreationSource = value; }
        }

        public virtual char IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        public virtual char IsUsersGroup
        {
            get { return _isUsersGroup; }
            set { _isUsersGroup = value; }
        }

        public virtual char IsComputersGroup
        {
            get { return _isComputersGroup; }
            set { _isComputersGroup = value; }
        }

        public virtual IList<Project> Projects { get; set; }

        public virtual DateTime? LastModified
        {
            get
            {
                return _lastModified;
            }
            set
            {
                _lastModified = value;
            }
        }

        public override string ToString()
        {
            return string.Format("ID: {0} Group name: {1}", ID, GroupName);
        }

        /// <summary>
        /// Looks up at most one LicenseInUseHS row whose LicenseGroup has this group's ID and reads
        /// back that row's ID. SingleOrDefault&lt;int&gt; gives 0 when no row matches.
        /// </summary>
        public virtual bool HasUsage(ISession session)
        {
            // Starts as true, so a failed query reports the group as in use.
            var hasUsage = true;
            try
            {
                var usageCount = session.QueryOver<LicenseInUseHS>()
                    .Where(liuh => liuh.LicenseGroup.ID == ID)
                    .Select(NHibernate.Criterion.Projections.Property<LicenseInUseHS>(usage => usage.ID))
                    .Take(1)
                    .SingleOrDefault<int>();
                // The value read is a row ID, not a count: no match gives 0 and false, and a match
                // with row ID 42 gives true.
                hasUsage = usageCount != 0;
            }
            catch (Exception ex)
            {
                // The error is logged with the group name and then swallowed, so the caller still
                // gets the initial true.
                _logger.Error(String.Format("Failed to check if group {0} has usage. ", GroupName), ex);
            }
            return hasUsage;
        }

        public virtual Project DefaultProject { get; set; }
    }
}
