/*
 * Data holder for one configuration entry: a nullable ID, name, type, text value and an integer
 * category. The properties read and write their backing fields with no validation. ConfigCategory
 * is not nullable, so it defaults to zero.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class Config
    {
        protected int? _id;
        protected string _configName;
        protected string _configType;
        protected string _configVal;

        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string ConfigName
        {
            get { return _configName; }
            set { _configName = value; }
        }

        public virtual string ConfigType
        {
            get { return _configType; }
            set { _configType = value; }
        }

        public virtual string ConfigVal
        {
            get { return _configVal; }
            set { _configVal = value; }
        }

        public virtual int ConfigCategory { get; set; }
    }
}
