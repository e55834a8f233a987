/*
 * Persisted configuration entry holding a name, type text, value text and a category.
 */
using System;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class Config : ICloneable
    {
        #region Constructors

        public Config()
        {

        }
        #endregion Constructors

        #region Properties

        public virtual int? ID { get; set; }
        public virtual string ConfigName { get; set; }
        public virtual string ConfigType { get; set; }
        public virtual string ConfigVal { get; set; }
        public virtual ConfigurationCategory ConfigCategory { get; set; }

        #endregion Properties

        #region ICloneable Methods

        public virtual object Clone()
        {
            // Copies each field, including ID, so the clone carries the original's identity
            // instead of being a new entry with no ID.
            var config = new Config();
            config.ID = ID;
            config.ConfigName = ConfigName;
            config.ConfigType = ConfigType;
            config.ConfigVal = ConfigVal;
            config.ConfigCategory = ConfigCategory;
            return config;
        }
        #endregion ICloneable Methods
    }
}
