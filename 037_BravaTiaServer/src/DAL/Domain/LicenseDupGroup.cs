/*
 * Duplicate-group settings for a vendor, package and license type, with the source of the setting.
 */
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseDupGroup
    {
        #region [ Properties ] 
        private string _vendor;

        public virtual int ID { get; set; }
        public virtual FLEXlmDupGroup? DupGroup { get; set; }
        public virtual CheckoutPolicySource? DupGroupSource { get; set; }
        public virtual string Vendor 
        { 
            // The full vendor string is stored and only shortened by Truncate(100) when read, the
            // reverse of AlertRule.Name.
            get { return _vendor.Truncate(100); }
            set { _vendor = value; }
        }
        public virtual int? PackageID { get; set; }
        public virtual LicenseTypes LicenseType { get; set; }
        #endregion [ Properties ]
    }
}
