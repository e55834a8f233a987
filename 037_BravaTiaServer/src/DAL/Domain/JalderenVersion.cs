/*
 * Persisted four-part version number with a display name of at most 30 characters.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class JalderenVersion
    {
        public virtual int Major { get; set; }
        public virtual int Minor { get; set; }
        public virtual int Build { get; set; }
        public virtual int Revision { get; set; }

        [StringLength(30)]
        public virtual string VersionName { get; set; }
    }
}
