/*
 * Lightweight view of a group: its current and original names, creation source, validity and kind
 * flags, modification time and default project.
 */
using System;
using System.Diagnostics;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// The debugger shows an instance as the group name and ID, for example "Admins: 5".
    /// </summary>
    [DebuggerDisplay("{GroupName}: {ID}")]
    public class GroupHeader
    {
        #region [ Properties ] 
        public virtual int? ID { get; set; }
        public virtual string GroupName { get; set; }
        public virtual string OriginalName { get; set; }
        public virtual EntityCreationSource CreationSource { get; set; }
        public virtual char IsValid { get; set; }
        public virtual char IsUsersGroup { get; set; }
        public virtual char IsComputersGroup { get; set; }
        public virtual DateTime? LastModified { get; set; }
        public virtual int? DefaultProjectId { get; set; }
        #endregion [ Properties ] 
    }
}
