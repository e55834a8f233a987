/*
 * Plain entity holding an optional ID and a directory path. Its backing fields are protected, so
 * subclasses can read and set them directly.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class ConfigDontSave
    {
        protected int? _id;
        protected string _dirPath;

        public virtual int? ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public virtual string DirPath
        {
            get
            {
                return _dirPath;
            }
            set
            {
                _dirPath = value;
            }
        }
    }
}
