/*
 * Carries the fields for updating a project. These are an optional ID, a name, a validity flag
 * held as a char, and optional start, end and creation dates. It also holds the creation source,
 * allocated time, optional priority, percent done, and user and group lists of int and bool pairs.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.VO
{
    public class UpdateProjectRequest
    {
        private int? _id;
        private string _projectName;
        private char _isValid;

        /// <summary>
        /// Every member is virtual, so a subclass can override any of them. ID, ProjectName and
        /// IsValid read and write explicit backing fields.
        /// </summary>
        public virtual int? ID { get { return _id; } set { _id = value; } }
        public virtual string ProjectName { get { return _projectName; } set { _projectName = value; } }
        public virtual IList<Tuple<int, bool>> Users { get; set; }
        public virtual char IsValid { get { return _isValid; } set { _isValid = value; } }
        public virtual DateTime? StartDate { get; set; }
        public virtual DateTime? EndDate { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual ProjectSource CreationSource { get; set; }
        public virtual int AllocatedTime { get; set; }
        public virtual ProjectPriority? Priority { get; set; }
        public virtual int PercentDone { get; set; }
        public virtual IList<Tuple<int, bool>> Groups { get; set; }
    }
}
