using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Read-only access to audit vendor main-to-sub mappings.
    /// </summary>
    public interface IAuditVendorMainSubMappingRepository
    {
		/// <summary>
		/// Get all  
		/// </summary>
		/// <returns>Audit vendor mapping objects</returns>
		IList<AuditVendorMainSubMapping> GetAll();
	}
}
