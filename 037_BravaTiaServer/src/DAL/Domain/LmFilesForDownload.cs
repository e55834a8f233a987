/*
 * Records a file's name and its path on a license-manager host, linked to that LMHost entity.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class LmFilesForDownload
    {
        public LmFilesForDownload() { }

        public virtual int Id { get; set; }

        public virtual LMHost LmHost { get; set; }

        public virtual string FileName { get; set; }

        public virtual string PathOnHost { get; set; }
    }
}
