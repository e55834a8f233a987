/*
 * Rows pairing a group name with a user name under a string ID, each at most 30 characters and
 * marked not null.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class TmpAdGroupUsers
    {

        [StringLength(30)]
        [NotNullAttribute()]
        public virtual string ID { get; set; }

        [StringLength(30)]
        [NotNullAttribute()]
        public virtual string GroupName { get; set; }

        [StringLength(30)]
        [NotNullAttribute()]
        public virtual string UserName { get; set; }

    }

}
