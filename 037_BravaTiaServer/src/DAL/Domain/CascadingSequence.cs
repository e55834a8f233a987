/*
 * Plain record pairing an ID with product, feature and vendor strings; it holds no logic.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class CascadingSequence
    {
        #region [ Properties ] 
        public virtual int ID { get; set; }
        public virtual string Product { get; set; }
        public virtual string Feature { get; set; }
        public virtual string Vendor { get; set; }
        #endregion [ Properties ] 
    }
}
