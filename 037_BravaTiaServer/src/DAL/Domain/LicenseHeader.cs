/*
 * Lightweight views of a license and of the server it belongs to, carrying names and versions
 * without full entities.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// Parent server reduced to its ID, description and license manager type, for embedding in
    /// LicenseHeader.
    /// </summary>
    public class ParentServerHeader
    {
        public virtual int ID { get; set; }
        public virtual string ParentServerDescription { get; set; }
        public virtual string ParentServerLmType { get; set; }
    }

    public class LicenseHeader
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual FLEXlmDupGroup? DupGroup { get; set; }
        public virtual string Name { get; set; }
        public virtual string Vendor { get; set; }
        /// <summary>
        /// Links the license to its parent server's summary instead of to a full server entity.
        /// </summary>
        public virtual ParentServerHeader ParentServerHeader { get; set; }
        public virtual string Version { get; set; }
        #endregion [ Properties ] 
    }
}
