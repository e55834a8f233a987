/*
 * Rows keyed by a string ID that record a vendor, server and name with a UTC start and an optional
 * end. Each row can optionally carry a group, a project and a user, each as an ID and name pair.
 * The ID, vendor, server and name are marked not null and length-limited.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class TmpLevels
    {
        [StringLength(30)]
        [NotNull]
        public virtual string ID { get; set; }

        [StringLength(100)]
        [NotNull]
        public virtual string Vendor { get; set; }

        [StringLength(255)]
        [NotNull]
        public virtual string Server { get; set; }

        [StringLength(100)]
        [NotNull]
        public virtual string Name { get; set; }

        public virtual DateTime StartUTC { get; set; }

        public virtual DateTime? EndUTC { get; set; }

        public virtual int? GroupId { get; set; }

        [StringLength(100)]
        public virtual string GroupName { get; set; }

        public virtual int? ProjectId { get; set; }
        
        [StringLength(50)]
        public virtual string ProjectName { get; set; }

        public virtual int? UserId { get; set; }

        [StringLength(100)]
        public virtual string UserName { get; set; }

    }

}
