/*
 * Links a product name to a license header and an agent process, together with an update flag and
 * the product's current session headers.
 */
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    public class ProcessProduct
    {
        public virtual int? ID { get; set; }
        public virtual LicenseHeader ParentLicense { get; set; }
        public virtual string ProductName { get; set; }
        public virtual AgentProcess ParentProcess { get; set; }
        public virtual char UpdateFlag { get; set; }
        public virtual List<CurrentSessionHeader> ProductCurrentSessions { get; set; }
    }
}
