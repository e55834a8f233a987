/*
 * Pairs a sub-vendor name with its main vendor name, with no logic beyond these two properties.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class AuditVendorMainSubMapping
    {
        public AuditVendorMainSubMapping()
        {
        }


        public virtual string SubVendorName { get; set; }
        public virtual string MainVendorName { get; set; }

    }
}
