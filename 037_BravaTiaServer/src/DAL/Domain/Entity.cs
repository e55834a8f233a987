/*
 * Plain record of a type, an allowed flag and a resource ID under one ID.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class Entity
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual int Type { get; set; }
        public virtual char IsAllowed { get; set; }
        public virtual int ResourceId { get; set; }
        #endregion [ Properties ]

    }
}
