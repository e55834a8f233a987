/*
 * Plain record of a denial error message and major error code tied to a license server ID.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class ExcludeDenial
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual int LicenseServerID { get; set; }
        public virtual string DenialErrorMsg { get; set; }
        public virtual int? DenialMajorErr { get; set; }
        #endregion [ Properties ]
    }
}
