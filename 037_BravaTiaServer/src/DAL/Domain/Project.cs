/*
 * Persisted project with its users and groups, schedule dates, priority, allocated time and
 * completion percentage. A new project defaults to valid with the current UTC creation time.
 * Identity is by ID alone, so a Project(5) equals any other project with ID 5 whatever its name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{ProjectName}: {ID}")]
    public class Project
    {
        public Project()
        {
            IsValid = '1';
            CreatedDate = DateTime.UtcNow;
        }

        public Project(int id)
            : this()
        {
            ID = id;
        }

        public virtual int? ID { get; set; }

        public virtual string ProjectName { get; set; }

        /// <summary>
        /// Null until assigned, as is Groups; the constructor does not create either list.
        /// </summary>
        public virtual IList<UserHeader> Users { get; set; }

        public virtual char IsValid { get; set; }

        public virtual DateTime? StartDate { get; set; }

        public virtual DateTime? EndDate { get; set; }

        public virtual DateTime? CreatedDate { get; set; }

        public virtual ProjectSource CreationSource { get; set; }

        public virtual int AllocatedTime { get; set; }

        public virtual ProjectPriority? Priority { get; set; }

        public virtual int PercentDone { get; set; }

        public virtual IList<Group> Groups { get; set; }

        public override bool Equals(object obj)
        {
            var project = obj as Project;
            if (project != null)
            {
                // Two projects without IDs also compare equal, because null == null holds for
                // nullable ints.
                return project.ID == ID;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Unsaved projects all hash to -1, matching the null-equals-null rule above.
            return (ID.HasValue) ? ID.Value : -1;
        }
    }
}
